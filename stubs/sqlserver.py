#!/usr/bin/env python3
"""A stand-in for Microsoft SQL Server, for running and testing the library here: it speaks the part of the
TDS protocol that System.Data.SqlClient sends for the library's calls and hands the SQL to SQLite.
Start: python3 stubs/sqlserver.py [--port 1433] [--db FILE]   (listens on 127.0.0.1; FILE gets db/schema.sql)"""
import argparse, datetime, decimal, os, re, socket, socketserver, sqlite3, struct

SCHEMA = open(os.path.join(os.path.dirname(__file__), '..', 'db', 'schema.sql')).read()
TABLES = {}  # table (lower) -> (name, {column (lower): (type, length or precision, scale, nullable, identity, key)})
for table, body in re.findall(r'CREATE TABLE (\w+)\s*\((.*?)\);', SCHEMA, re.S | re.I):
    cols = TABLES.setdefault(table.lower(), (table, {}))[1]
    for line in body.strip().splitlines():
        name, typ, n, s, rest = re.match(r'\s*(\w+)\s+(\w+)(?:\((\d+)(?:,\s*(\d+))?\))?(.*)', line).groups()
        rest = rest.upper()
        cols[name.lower()] = (typ.lower(), int(n or 0), int(s or 0), 'NOT NULL' not in rest and 'KEY' not in rest,
                              'IDENTITY' in rest, 'PRIMARY KEY' in rest)
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
DATE0 = datetime.datetime(1900, 1, 1)
DESCRIPTOR = b'\x01' * 8
U16 = 'utf-16le'


def bvarchar(s):
    return bytes([len(s)]) + s.encode(U16)


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def envchange(kind, new, old):
    return token(0xE3, bytes([kind, len(new)]) + new + bytes([len(old)]) + old)


def done(kind, status, cmd=0, count=0):
    return struct.pack('<BHHQ', kind, status, cmd, count)


def error(message, number=50000):
    return token(0xAA, struct.pack('<iBBH', number, 1, 16, len(message)) + message.encode(U16)
                 + bvarchar('sqlserver') + bvarchar('') + struct.pack('<i', 1))


def column_type(typ, n, s, sample):
    """TYPE_INFO of a result column and the function that writes its values"""
    if typ in ('int', 'integer') or typ is None and isinstance(sample, int):
        return b'\x26\x04', lambda v: struct.pack('<Bi', 4, int(v))
    if typ == 'nvarchar' or typ is None and not isinstance(sample, float):
        n = n or 4000
        return b'\xe7' + struct.pack('<H', 2 * n) + COLLATION, lambda v: struct.pack('<H', 2 * len(str(v))) + str(v).encode(U16)
    if typ == 'datetime':
        def write(v):
            delta = datetime.datetime.fromisoformat(v) - DATE0
            return struct.pack('<BiI', 8, delta.days, round((delta.seconds + delta.microseconds / 1e6) * 300))
        return b'\x6f\x08', write
    if typ in ('decimal', 'numeric'):
        def write(v):
            q = int(decimal.Decimal(str(v)).scaleb(s).to_integral_value(decimal.ROUND_HALF_UP))
            return bytes([17, q >= 0]) + abs(q).to_bytes(16, 'little')
        return b'\x6a\x11' + bytes([n, s]), write
    return b'\x6d\x08', lambda v: struct.pack('<Bd', 8, float(v))


def date_text(days, ticks):
    # the one text form in which datetime values are stored
    return (DATE0 + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))).isoformat(' ', 'milliseconds')


class Params(dict):
    """Parameter values by lower-case name: names match without regard to case, as on SQL Server"""
    def __missing__(self, key):
        if key.lower() in self:
            return self[key.lower()]
        raise KeyError(key)


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def byte(self):
        return self.take(1)[0]

    def ushort(self):
        return struct.unpack('<H', self.take(2))[0]

    def text(self, chars):
        return self.take(2 * chars).decode(U16)

    def value(self):
        """TYPE_INFO and value of an RPC parameter, as a value for SQLite"""
        t = self.byte()
        if t in (0x26, 0x68, 0x6d, 0x6f):  # INTN, BITN, FLTN, DATETIMN
            self.byte()
            raw = self.take(self.byte())
            if not raw:
                return None
            if t == 0x6d:
                return struct.unpack('<d' if len(raw) == 8 else '<f', raw)[0]
            if t == 0x6f:
                return date_text(*struct.unpack('<iI', raw))
            return int.from_bytes(raw, 'little', signed=t == 0x26 and len(raw) > 1)
        if t in (0x6a, 0x6c):  # DECIMALN, NUMERICN
            self.byte()
            scale = self.take(2)[1]
            raw = self.take(self.byte())
            if not raw:
                return None
            return float(decimal.Decimal(int.from_bytes(raw[1:], 'little') * (1 if raw[0] else -1)).scaleb(-scale))
        if t == 0xe7:  # NVARCHAR
            self.ushort()
            self.take(5)
            n = self.ushort()
            return None if n == 0xFFFF else self.text(n // 2)
        raise ValueError('Parameter type 0x%02x is not supported' % t)


class Session(socketserver.BaseRequestHandler):
    def setup(self):
        self.db = sqlite3.connect(self.server.db, isolation_level=None, check_same_thread=False, timeout=10)
        self.options = {}

    def receive(self):
        data = b''
        while True:
            header = self.request.recv(8, socket.MSG_WAITALL)
            if len(header) < 8:
                return None, None
            kind, status, length = struct.unpack('>BBH', header[:4])
            data += self.request.recv(length - 8, socket.MSG_WAITALL)
            if status & 1:
                return kind, data

    def send(self, kind, data):
        for i in range(0, max(len(data), 1), 4088):
            part = data[i:i + 4088]
            last = i + 4088 >= len(data)
            self.request.sendall(struct.pack('>BBHHBB', kind, last, len(part) + 8, 0, i // 4088 + 1, 0) + part)

    def handle(self):
        while True:
            kind, data = self.receive()
            if kind is None:
                return
            if kind == 0x12:  # PRELOGIN: version, then encryption not supported
                self.send(4, b'\x00\x00\x0b\x00\x06\x01\x00\x11\x00\x01\xff' + bytes([16, 0, 0, 0, 0, 0, 2]))
            elif kind == 0x10:  # LOGIN7: any login is accepted
                self.send(4, self.login_reply())
            else:
                self.send(4, self.request_reply(kind, Reader(data)))

    def login_reply(self):
        ack = b'\x01' + struct.pack('>I', 0x74000004) + bvarchar('SQL Server') + bytes([16, 0, 0, 0])
        database = token(0xE3, b'\x01' + bvarchar('OnTime') + bvarchar('master'))
        return database + envchange(7, COLLATION, b'') + token(0xAD, ack) + done(0xFD, 0)

    def request_reply(self, kind, r):
        r.take(struct.unpack('<I', r.data[:4])[0])  # ALL_HEADERS
        if kind == 1:  # SQL batch
            return self.batch(r.data[r.pos:].decode(U16), Params(), False)
        if kind == 14:  # transaction manager request
            request = r.ushort()
            if request == 5:
                self.db.execute('BEGIN')
                return envchange(8, DESCRIPTOR, b'') + done(0xFD, 0)
            try:
                self.db.execute('COMMIT' if request == 7 else 'ROLLBACK')
            except sqlite3.Error:
                pass
            return envchange(9 if request == 7 else 10, b'', DESCRIPTOR) + done(0xFD, 0)
        n = r.ushort()
        procedure = ('sp_executesql' if r.ushort() == 10 else 'procedure id') if n == 0xFFFF else r.text(n)
        r.ushort()
        if procedure.lower() != 'sp_executesql':
            return error("Could not find stored procedure '%s'." % procedure, 2812) + done(0xFE, 2)
        values = []
        while r.pos < len(r.data):
            name = r.text(r.byte())
            r.byte()
            values.append((name, r.value()))
        params = Params((name.lstrip('@').lower(), v) for name, v in values[2:])
        return self.batch(values[0][1], params, True)

    def batch(self, sql, params, rpc):
        """Runs the statements of a batch, taking SET ... ON|OFF options between them"""
        tokens, kind, outer = b'', 0xFF if rpc else 0xFD, dict(self.options)
        parts = re.split(r'\bSET\s+(\w+)\s+(ON|OFF)\b\s*;?', sql, flags=re.I)
        for i in range(0, len(parts), 3):
            if i:
                self.options[parts[i - 2].upper()] = parts[i - 1].upper() == 'ON'
            if parts[i].strip(' ;\r\n\t'):
                try:
                    tokens += self.statement(parts[i], params, kind)
                except (sqlite3.Error, ValueError) as e:
                    tokens += error(str(e)) + done(kind, 3)
                    break
        if rpc:  # as on SQL Server, options set inside sp_executesql end with it
            self.options = outer
            return tokens + b'\x79' + struct.pack('<i', 0) + done(0xFE, 0)
        return tokens + done(0xFD, 0)

    def statement(self, sql, params, kind):
        cur = self.db.execute(sql, params)
        rows = cur.fetchall()
        if cur.description is None:
            cmd = {'INSERT': 0xC3, 'DELETE': 0xC4, 'UPDATE': 0xC5}.get(sql.split()[0].upper())
            return done(kind, 0x11 if cmd else 1, cmd or 0, max(cur.rowcount, 0))
        tables = []
        for t in re.findall(r'\b(?:FROM|JOIN)\s+\[?(\w+)', sql, re.I):
            if t.lower() in TABLES and TABLES[t.lower()] not in tables:
                tables.append(TABLES[t.lower()])
        meta, info, writers, nulls = b'', b'', [], []
        for i, d in enumerate(cur.description):
            number = next((n for n, t in enumerate(tables, 1) if d[0].lower() in t[1]), 0)
            typ, size, scale, nullable, identity, key = tables[number - 1][1][d[0].lower()] if number else \
                (None, 0, 0, True, False, False)
            sample = next((row[i] for row in rows if row[i] is not None), None)
            type_info, write = column_type(typ, size, scale, sample)
            # SqlClient reads int, float and datetime values of a column that is not nullable without their length
            writers.append((write, 0 if nullable or type_info[0] in (0xe7, 0x6a) else 1))
            nulls.append(b'\xff\xff' if type_info[0] == 0xe7 else b'\x00')
            flags = nullable | (0 if identity or not number else 4) | (0x10 if identity else 0)
            meta += struct.pack('<IH', 0, flags) + type_info + bvarchar(d[0])
            info += bytes([i + 1, number, 8 if key else 0 if number else 4])
        out = b'\x81' + struct.pack('<H', len(writers)) + meta
        if self.options.get('NO_BROWSETABLE'):
            out += token(0xA4, b''.join(b'\x01' + struct.pack('<H', len(t[0])) + t[0].encode(U16) for t in tables))
            out += token(0xA5, info)
        if self.options.get('FMTONLY'):
            rows = []
        for row in rows:
            out += b'\xd1' + b''.join(nulls[i] if v is None else writers[i][0](v)[writers[i][1]:] for i, v in enumerate(row))
        return out + done(kind, 0x11, 0xC1, len(rows))


def main():
    parser = argparse.ArgumentParser(description='SQL Server stand-in over SQLite')
    parser.add_argument('--port', type=int, default=1433)
    parser.add_argument('--db', default='ontime.db')
    args = parser.parse_args()
    db = sqlite3.connect(args.db)
    if not db.execute("SELECT 1 FROM sqlite_master WHERE name='Projects'").fetchone():
        db.executescript(re.sub(r'IDENTITY\s*\(\s*1\s*,\s*1\s*\)', '', SCHEMA, flags=re.I))
    db.close()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(('127.0.0.1', args.port), Session)
    server.daemon_threads, server.db = True, args.db
    server.serve_forever()


if __name__ == '__main__':
    main()
