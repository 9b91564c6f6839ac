/*
 * Static helper that creates SQL Server commands and runs fills, adapter updates, non-queries and
 * scalar queries for the table classes. Connections follow one of two modes. With Connectionless
 * set, each command gets a new connection that is opened and closed around its execution;
 * otherwise one shared connection is opened once and kept until ReleaseResources. A begun
 * transaction overrides both modes: CreateCommand hands out its connection and attaches it, so
 * commands must be created after BeginTransaction to join it.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace OnTime.DataAccessLayer
{
    public class DataAccess
    {
        /// <summary>
        /// Read whenever a new connection is made, so changing it after the shared connection
        /// exists does not affect that connection.
        /// </summary>
        public static string ConnectionString = "Data Source=(local);Initial Catalog=OnTime;Integrated Security=true";
        /// <summary>
        /// True gives each command its own connection, while false reuses activeConnection across
        /// calls.
        /// </summary>
        public static bool Connectionless = true;

        /// <summary>
        /// Shared connection for the non-connectionless mode, created and opened on first use and
        /// never reset to null. After ReleaseResources the same closed object is handed out again,
        /// and the execute methods reopen and close it on each call.
        /// </summary>
        private static SqlConnection activeConnection = null;
        /// <summary>
        /// The pending transaction, or null. At most one exists at a time, and Commit or Rollback
        /// clears it.
        /// </summary>
        private static SqlTransaction activeTransaction = null;

        private static SqlTransaction GetTransaction()
        {
            return activeTransaction;
        }

        public static SqlConnection CreateConnection()
        {
            // An open transaction wins over both modes, so every command created meanwhile runs on
            // the transaction's connection.
            if (activeTransaction != null)
                return activeTransaction.Connection;
            // This new connection is still closed, so the execute methods open it and close it
            // again because they see it arrived closed.
            if (Connectionless)
                return new SqlConnection(ConnectionString);
            if (activeConnection == null)
            {
                activeConnection = new SqlConnection(ConnectionString);
                activeConnection.Open();
            }
            return activeConnection;
        }

        /// <summary>
        /// Rolls back any uncommitted transaction first, so work not committed before this call is
        /// discarded, then closes the shared connection if it is open.
        /// </summary>
        public static void ReleaseResources()
        {
            RollbackTransaction();
            if (activeConnection != null && activeConnection.State == ConnectionState.Open)
                activeConnection.Close();
        }
        /// <summary>
        /// A second call while a transaction is pending does nothing, so nesting is flat. In
        /// connectionless mode this opens a fresh connection that stays open until commit or
        /// rollback.
        /// </summary>
        public static void BeginTransaction()
        {
            if (activeTransaction == null)
            {
                SqlConnection cnn = CreateConnection();
                if (cnn.State != ConnectionState.Open)
                    cnn.Open();
                activeTransaction = cnn.BeginTransaction();
            }
        }
        /// <summary>
        /// Clears the field before closing, so the next CreateConnection falls back to the mode's
        /// normal connection. The shared connection is left open for later calls.
        /// </summary>
        public static void CommitTransaction()
        {
            if (activeTransaction != null)
            {
                SqlConnection cnn = activeTransaction.Connection;
                activeTransaction.Commit();
                activeTransaction = null;
                if (cnn != activeConnection)
                    cnn.Close();
            }
        }
        /// <summary>
        /// Mirrors CommitTransaction, closing the transaction's own connection unless it is the
        /// shared one. With no pending transaction this does nothing, which ReleaseResources relies
        /// on.
        /// </summary>
        public static void RollbackTransaction()
        {
            if (activeTransaction != null)
            {
                SqlConnection cnn = activeTransaction.Connection;
                activeTransaction.Rollback();
                activeTransaction = null;
                if (cnn != activeConnection)
                    cnn.Close();
            }
        }
        #region "Data Access Methods"
        public static DataSet LoadData(string sqlSelect)
        {
            return LoadData(sqlSelect, new DataSet(), string.Empty);
        }
        public static DataSet LoadData(SqlCommand cmd)
        {
            return LoadData(cmd, new DataSet(), string.Empty);
        }
        public static DataSet LoadData(string sqlSelect, DataTable dt)
        {
            return LoadData(sqlSelect, dt.DataSet, dt.TableName);
        }
        /// <summary>
        /// dt must belong to a DataSet, because the fill looks the table up again by name in
        /// dt.DataSet.
        /// </summary>
        public static DataSet LoadData(SqlCommand cmd, DataTable dt)
        {
            return LoadData(cmd, dt.DataSet, dt.TableName);
        }
        public static DataSet LoadData(string sqlSelect, DataSet ds, string tableName)
        {
            SqlCommand cmd = DataAccess.CreateCommand(sqlSelect);
            return LoadData(cmd, ds, tableName);
        }
        /// <summary>
        /// With an empty tableName the adapter adds rows to ds under its default name, Table for
        /// the first result. Otherwise it fills the named existing table, such as a typed one, so
        /// rows take its schema. The connection is closed afterward only if this call opened it,
        /// which keeps shared and transaction connections open.
        /// </summary>
        public static DataSet LoadData(SqlCommand cmd, DataSet ds, string tableName)
        {
            // Determine if connection is open, and if not, open it
            bool wasClosed = (cmd.Connection.State != ConnectionState.Open);
            if (wasClosed)
                cmd.Connection.Open();
            try
            {
                // Create a data adapter to fill the data
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                if (tableName.Equals(string.Empty))
                    da.Fill(ds);
                else
                    da.Fill(ds.Tables[tableName]);

            }
            finally
            {
                // close the connection if necessary
                if (wasClosed)
                    cmd.Connection.Close();
            }
            return ds;
        }

        //Save Methods
        public static void SaveData(string sqlSelect, DataSet ds)
        {
            SqlCommand cmd = DataAccess.CreateCommand(sqlSelect);
            SaveData(cmd, ds);
        }
        /// <summary>
        /// Only the first table of ds is saved.
        /// </summary>
        public static void SaveData(SqlCommand cmd, DataSet ds)
        {
            SaveData(cmd, ds.Tables[0]);
        }
        public static void SaveData(string sqlSelect, DataTable dt)
        {
            SqlCommand cmd = DataAccess.CreateCommand(sqlSelect);
            SaveData(cmd, dt);
        }
        /// <summary>
        /// Applies each Added, Modified and Deleted row of dt as an INSERT, UPDATE or DELETE built
        /// from the SELECT in cmd. That SELECT must return the table's key columns for the builder
        /// to derive updates and deletes.
        /// </summary>
        public static void SaveData(SqlCommand cmd, DataTable dt)
        {
            // Determine if connection is open, and if not, open it
            bool wasClosed = (cmd.Connection.State != ConnectionState.Open);
            if (wasClosed)
                cmd.Connection.Open();
            try
            {
                // Create a data adapter
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                // Though never read, the builder is needed: constructing it attaches it to the
                // adapter, which then takes its write commands from it.
                SqlCommandBuilder bld = new SqlCommandBuilder(da);
                da.Update(dt);
            }
            finally
            {
                // close the connection if necessary
                if (wasClosed)
                    cmd.Connection.Close();
            }
        }



        #endregion

        #region "Loading Methods"
        /// <summary>
        /// Attaching the pending transaction is required, since a command on a connection with a
        /// local transaction must name it to run.
        /// </summary>
        public static SqlCommand CreateCommand(string commandText)
        {
            SqlConnection cnn = CreateConnection();
            return new SqlCommand(commandText, cnn, GetTransaction());
        }
        /// <summary>
        /// Maps a value's runtime type to a DbType, for example 5 to Int32, 5m to Decimal and a
        /// DateTime to DateTime. Unsigned types, sbyte, char and DBNull throw, and a null value
        /// already fails at GetType, so nulls need an overload with an explicit DbType.
        /// </summary>
        private static DbType InferType(object value)
        {
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Boolean:
                    return DbType.Boolean;
                case TypeCode.Byte:
                    return DbType.Byte;
                case TypeCode.Char:
                case TypeCode.Empty:
                case TypeCode.DBNull:
                case TypeCode.SByte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                    throw new SystemException("Invalid data type");
                case TypeCode.DateTime:
                    return DbType.DateTime;
                case TypeCode.Decimal:
                    return DbType.Decimal;
                case TypeCode.Double:
                    return DbType.Double;
                case TypeCode.Int16:
                    return DbType.Int16;
                case TypeCode.Int32:
                    return DbType.Int32;
                case TypeCode.Int64:
                    return DbType.Int64;
                case TypeCode.Object:
                    return DbType.Object;
                case TypeCode.Single:
                    return DbType.Single;
                case TypeCode.String:
                    return DbType.String;
                default:
                    throw new SystemException("Value is of unknown data type");
            }
        }
        /// <summary>
        /// Adds a return-value parameter named RETURN first, so after execution the procedure's
        /// return code can be read from it.
        /// </summary>
        public static SqlCommand CreateStoredProc(string procName)
        {
            SqlCommand cmd = CreateCommand(procName);
            cmd.CommandType = CommandType.StoredProcedure;
            AddParameter(cmd, "RETURN", null, DbType.Int32, 0, 0, 0, ParameterDirection.ReturnValue);
            return cmd;
        }
        public static SqlParameter AddParameter(SqlCommand cmd, string name, object parValue)
        {
            return AddParameter(cmd, name, parValue, InferType(parValue), 0, 0, 0, ParameterDirection.Input);
        }
        public static SqlParameter AddParameter(SqlCommand cmd, string name, object parValue, DbType type)
        {
            return AddParameter(cmd, name, parValue, type, 0, 0, 0, ParameterDirection.Input);
        }
        public static SqlParameter AddParameter(SqlCommand cmd, string name, object parValue, DbType type, int size)
        {
            return AddParameter(cmd, name, parValue, type, size, 0, 0, ParameterDirection.Input);
        }
        /// <summary>
        /// Zero size, precision and scale, as the shorter overloads pass, leave those to be
        /// inferred from the value.
        /// </summary>
        public static SqlParameter AddParameter(SqlCommand cmd, string name, object parValue, DbType type, int size, byte precision, byte scale, ParameterDirection direction)
        {
            // Create a new SqlParameter
            SqlParameter param;

            param = cmd.CreateParameter();
            param.ParameterName = name;
            param.DbType = type;
            param.Value = parValue;
            param.Size = size;
            param.Precision = precision;
            param.Scale = scale;
            param.Direction = direction;

            // Append the parameter to the Parameters collection
            cmd.Parameters.Add(param);
            return param;
        }


        #endregion

        #region "Execution Methods"
        /// <summary>
        /// Returns the count of rows affected, and opens and closes the connection here only if it
        /// arrives closed.
        /// </summary>
        public static int ExecuteSQL(SqlCommand cmd)
        {
            // Declare variable to hold default return value
            int retVal = 0;

            // Determine if connection is open, and if not, open it
            bool wasClosed = (cmd.Connection.State != ConnectionState.Open);
            if (wasClosed)
                cmd.Connection.Open();
            try
            {
                // Execute command
                retVal = cmd.ExecuteNonQuery();
            }
            finally
            {
                // close the connection if necessary
                if (wasClosed)
                    cmd.Connection.Close();
            }

            // Return value of command
            return retVal;
        }
        /// <summary>
        /// Works like the command overload, for SQL text without parameters.
        /// </summary>
        public static int ExecuteSQL(string commandText)
        {
            // Declare variable to hold default return value
            int retVal = 0;
            // Create command
            SqlCommand cmd = CreateCommand(commandText);

            // Determine if connection is open, and if not, open it
            bool wasClosed = (cmd.Connection.State != ConnectionState.Open);
            if (wasClosed)
                cmd.Connection.Open();
            try
            {
                // Execute command
                retVal = cmd.ExecuteNonQuery();

            }
            finally
            {
                // close the connection if necessary
                if (wasClosed)
                    cmd.Connection.Close();
            }

            // Return value of command
            return retVal;
        }
        public static object LoadValue(string commandText)
        {
            //Create command
            SqlCommand cmd = CreateCommand(commandText);
            return LoadValue(cmd);
        }
        /// <summary>
        /// Returns the first column of the first row, null when no row comes back and DBNull when
        /// that value is NULL.
        /// </summary>
        public static object LoadValue(SqlCommand cmd)
        {
            // Declare variable to hold default return value
            object retVal = null;

            // Determine if connection is open, and if not, open it
            bool wasClosed = (cmd.Connection.State != ConnectionState.Open);
            if (wasClosed)
                cmd.Connection.Open();
            try
            {
                // Execute command
                retVal = cmd.ExecuteScalar();
            }
            finally
            {
                // close the connection if necessary
                if (wasClosed)
                    cmd.Connection.Close();
            }

            // Return value of command
            return retVal;
        }
        #endregion

    }
}
