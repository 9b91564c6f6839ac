/*
 * Starts a Python SQL server script on a free local port with a new database file, waits until it
 * accepts connections and points DataAccess.ConnectionString at it. Dispose stops the process and
 * deletes the file. xUnit builds one instance per test class, so all tests in DataAccessLayerTests
 * share that database.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace OnTime.DataAccessLayer.Tests
{
    // Starts the SQL Server stand-in (stubs/sqlserver.py) on a free port with a new database, and points DataAccess at it
    public class StandInFixture : IDisposable
    {
        private readonly Process server;
        private readonly string database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        public StandInFixture()
        {
            string root = AppContext.BaseDirectory;
            // Climbs parent directories from the build output until the script is found.
            while (!File.Exists(Path.Combine(root, "stubs", "sqlserver.py")))
                root = Path.GetDirectoryName(root);
            // Port 0 lets the system pick a free port, which is released at once for the server to
            // bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = Process.Start("python3", new[] { Path.Combine(root, "stubs", "sqlserver.py"), "--port", port.ToString(), "--db", database });
            // Retries every 100 ms; once tries reaches 100 the filter no longer matches and the
            // SocketException escapes, failing the fixture.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Dispose();
                    break;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
            DataAccess.ConnectionString = "Data Source=127.0.0.1," + port + ";Initial Catalog=OnTime;User ID=sa;Password=;";
        }

        public void Dispose()
        {
            // WaitForExit lets the process end fully before its database file is deleted.
            server.Kill();
            server.WaitForExit();
            File.Delete(database);
        }
    }
}
