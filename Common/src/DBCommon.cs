/*
 * Gives one access layer over either a SQL Server database or a SQL Server Compact file, and the
 * constructor that runs fixes which one in Mode. Every public operation opens its own connection
 * and closes it before returning, so no connection is shared between calls. A failed open is
 * logged and returned as null, which callers read as "not connected". Query errors are logged and
 * rethrown. Bulk loads skip the connection helpers and give a connection string straight to the
 * bulk-copy class.
 */
using System;
using ErikEJ.SqlCe;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SqlServerCe;

namespace Common
{
    public class DBCommon
    {
        /// <summary>
        /// Picks both the connection string and the provider classes (SqlClient or SqlServerCe) in
        /// every method; only the constructors set it.
        /// </summary>
        protected SQLMode Mode;
        string source;
        string DBName;
        string user;
        string password;
        string SDFConnectionString;
        /// <summary>
        /// In seconds; used for the Connection Timeout of GetConnection() and BulkInsert, while the
        /// two test methods use fixed values instead. Only the SQL Server constructor sets it.
        /// </summary>
        int timeout;

        public DBCommon(string source, string DBName, string user, string password, int timeout)
        {
            Mode = SQLMode.MSSQL;
            this.source = source;
            this.DBName = DBName;
            this.user = user;
            this.password = password;
            this.timeout = timeout;
        }

        /// <summary>
        /// In this mode source, DBName, user, password and timeout keep their defaults; only the
        /// Compact code paths run, and they read just SDFConnectionString.
        /// </summary>
        public DBCommon(string SDFConnectionString)
        {
            Mode = SQLMode.SDF;
            this.SDFConnectionString = SDFConnectionString;
        }

        /// <summary>
        /// Opens a connection and closes it at once; true only if the open succeeded. It uses a
        /// fixed 15-second timeout, not the configured one.
        /// </summary>
        public bool ISConnectionProper()
        {
            bool res = false;
            DbConnection cnn;
            if (Mode == SQLMode.MSSQL)
            {
                cnn = GetConnection("Data Source = " + this.source + "; Initial Catalog=" + this.DBName + "; User Id=" + this.user + ";Password=" + this.password + ";Connection Timeout=15");
            }
            else
            {
                cnn = GetConnection(SDFConnectionString);
            }

            if (cnn != null)
            {
                res = true;
                cnn.Close();
                cnn.Dispose();
            }
            else
                res = false;

            return res;

        }

        /// <summary>
        /// Same check as ISConnectionProper, but with a fixed 10-second timeout.
        /// </summary>
        public bool TestConnection()
        {
            DbConnection cnn = null;
            if (Mode == SQLMode.MSSQL)
            {
                cnn = GetConnection("Data Source = " + this.source + "; Initial Catalog=" + this.DBName + "; User Id=" + this.user + ";Password=" + this.password + ";Connection Timeout=10");
            }
            else
            {
                cnn = GetConnection(SDFConnectionString);
            }

            bool res = false;
            if (cnn != null)
            {
                res = true;
                cnn.Close();
                cnn.Dispose();
                cnn = null;
            }
            else
                res = false;

            return res;
        }

        /// <summary>
        /// Builds the connection string with the configured timeout, so timeout 30 gives
        /// "...;Connection Timeout=30". The string overload already catches its own open errors and
        /// returns null, so this catch only handles failures outside that call.
        /// </summary>
        protected DbConnection GetConnection()
        {
            DbConnection sqlConnection = null;
            try
            {
                if (Mode == SQLMode.MSSQL)
                {
                    string connectioniString = "Data Source = " + this.source + "; Initial Catalog=" + this.DBName + "; User Id=" + this.user + ";Password="
                        + this.password + ";Connection Timeout=" + this.timeout.ToString();
                    sqlConnection = GetConnection(connectioniString);
                }
                else
                {
                    sqlConnection = GetConnection(this.SDFConnectionString);
                }

            }
            catch (Exception Ex)
            {
                Logger.Log(DateTime.Now.ToString() + " - Connection faild: " + Ex.Message, LogTypes.Error);
                if (sqlConnection != null)
                {
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                    sqlConnection = null;
                }
                sqlConnection = null;
            }

            return sqlConnection;
        }

        /// <summary>
        /// Expects an open connection of the provider that matches Mode; the "as" cast yields null
        /// for a connection of the other type.
        /// </summary>
        protected DbCommand GetCommand(string query, DbConnection cnn)
        {
            DbCommand cmd;
            if (Mode == SQLMode.MSSQL)
            {
                cmd = new SqlCommand(query, cnn as SqlConnection);
            }
            else
            {
                cmd = new SqlCeCommand(query, cnn as SqlCeConnection);
            }

            // The command timeout is copied from the connection timeout, so the wait to connect
            // and the wait for the command use the same number of seconds.
            cmd.CommandTimeout = cnn.ConnectionTimeout;

            return cmd;
        }

        /// <summary>
        /// Returns an open connection, or null after logging the error; the caller owns the
        /// connection and must close it.
        /// </summary>
        protected DbConnection GetConnection(string connectionString)
        {
            DbConnection sqlConnection = null;
            try
            {
                if (Mode == SQLMode.MSSQL)
                {
                    sqlConnection = new SqlConnection(connectionString);
                }
                else
                {
                    sqlConnection = new SqlCeConnection(connectionString);
                }

                sqlConnection.Open();
            }
            catch (Exception Ex)
            {
                Logger.Log(DateTime.Now.ToString() + " - Connection faild: " + Ex.Message, LogTypes.Error);
                if (sqlConnection != null)
                {
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                }

                sqlConnection = null;
            }

            return sqlConnection;
        }

        /// <summary>
        /// Returns null when no connection could be opened, otherwise a table filled with the
        /// query's rows. Fill errors are logged with the query and FuncName and then rethrown, and
        /// the finally block closes the connection either way.
        /// </summary>
        public DataTable ExecuteSelectCommand(string query, string FuncName)
        {
            DataTable result = null;
            DbConnection cnn = GetConnection();
            if (cnn != null)
            {
                try
                {
                    DbDataAdapter dataAdapter = null;

                    if (Mode == SQLMode.MSSQL)
                    {
                        dataAdapter = new SqlDataAdapter(query, cnn as SqlConnection);
                    }
                    else
                    {
                        dataAdapter = new SqlCeDataAdapter(query, cnn as SqlCeConnection);
                    }

                    dataAdapter.SelectCommand.CommandTimeout = cnn.ConnectionTimeout;
                    result = new DataTable();
                    // Invariant culture keeps the table's string comparisons, sorting and filter
                    // expressions the same on every machine.
                    result.Locale = System.Globalization.CultureInfo.InvariantCulture;
                    dataAdapter.Fill(result);
                }
                catch (Exception ex)
                {
                    Logger.Log(string.Format("Error in executin command: {0}. Function: {1}. Message: {2}", query, FuncName, ex.Message), LogTypes.Error);
                    throw;
                }
                finally
                {
                    cnn.Close();
                    cnn.Dispose();
                    cnn = null;
                }
            }
            return result;
        }

        /// <summary>
        /// TableName must name the destination table. In SQL Server mode each column is mapped to a
        /// destination column with the same name, so the names must match.
        /// </summary>
        public void BulkInsert(DataTable DataToWrite)
        {
            if (Mode == SQLMode.MSSQL)
            {
                SqlBulkCopyOptions BulkCopyOptions = SqlBulkCopyOptions.Default;
                // KeepNulls writes nulls as they are instead of using the destination column
                // defaults.
                BulkCopyOptions = BulkCopyOptions | SqlBulkCopyOptions.KeepNulls;
                using (SqlBulkCopy bulkCopy = new SqlBulkCopy("Data Source = " + this.source + "; Initial Catalog=" + this.DBName + "; User Id=" + this.user + ";Password="
                    + this.password + ";Connection Timeout=" + this.timeout.ToString(), BulkCopyOptions))
                {

                    bulkCopy.DestinationTableName = DataToWrite.TableName;
                    for (int a = 0; a < DataToWrite.Columns.Count; a++)
                    {
                        bulkCopy.ColumnMappings.Add(DataToWrite.Columns[a].ColumnName, DataToWrite.Columns[a].ColumnName);
                    }
                    // Gives the SQL Server copy up to an hour. The Compact branch below sets no
                    // timeout and no explicit column mappings.
                    bulkCopy.BulkCopyTimeout = 3600;
                    bulkCopy.WriteToServer(DataToWrite);

                    bulkCopy.Close();
                }
            }
            else
            {
                SqlCeBulkCopyOptions BulkCopyOptions = SqlCeBulkCopyOptions.Default;
                BulkCopyOptions = BulkCopyOptions | SqlCeBulkCopyOptions.KeepNulls;
                // Only the Compact copy keeps the source identity values instead of letting the
                // table generate new ones.
                BulkCopyOptions = BulkCopyOptions | SqlCeBulkCopyOptions.KeepIdentity;
                using (SqlCeBulkCopy bulkCopy = new SqlCeBulkCopy(SDFConnectionString, BulkCopyOptions))
                {

                    bulkCopy.DestinationTableName = DataToWrite.TableName;
                    bulkCopy.WriteToServer(DataToWrite);
                }
            }
        }

    }
}
