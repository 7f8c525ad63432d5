// Stand-in for ErikEJ.SqlCe (bulk copy into SQL Server Compact) handing on to SQLite through
// Microsoft.Data.Sqlite, by way of the System.Data.SqlServerCe stand-in's connection.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using Microsoft.Data.Sqlite;

namespace ErikEJ.SqlCe
{
    [Flags]
    public enum SqlCeBulkCopyOptions
    {
        Default = 0,
        KeepNulls = 1,
        KeepIdentity = 2
    }

    public class SqlCeBulkCopy : IDisposable
    {
        readonly string connectionString;
        readonly SqlCeBulkCopyOptions options;

        public SqlCeBulkCopy(string connectionString, SqlCeBulkCopyOptions options)
        {
            this.connectionString = connectionString;
            this.options = options;
        }

        public string DestinationTableName { get; set; }

        /// <summary>Inserts every row of the table into DestinationTableName, columns by name, in one transaction.
        /// Without KeepIdentity the identity (INTEGER PRIMARY KEY) column is left to the database,
        /// without KeepNulls a DBNull value is left out so that the column's default applies.</summary>
        public void WriteToServer(DataTable table)
        {
            using (SqlCeConnection cnn = new SqlCeConnection(connectionString))
            {
                cnn.Open();
                List<string> identity = new List<string>();
                if ((options & SqlCeBulkCopyOptions.KeepIdentity) == 0)
                {
                    SqliteCommand info = cnn.Inner.CreateCommand();
                    info.CommandText = "SELECT name FROM pragma_table_info(@table) WHERE pk = 1 AND upper(type) = 'INTEGER'";
                    info.Parameters.AddWithValue("@table", DestinationTableName);
                    using (SqliteDataReader reader = info.ExecuteReader())
                        while (reader.Read())
                            identity.Add(reader.GetString(0));
                }
                using (SqliteTransaction tx = cnn.Inner.BeginTransaction())
                {
                    foreach (DataRow row in table.Rows)
                    {
                        SqliteCommand cmd = cnn.Inner.CreateCommand();
                        cmd.Transaction = tx;
                        List<string> columns = new List<string>();
                        List<string> values = new List<string>();
                        foreach (DataColumn column in table.Columns)
                        {
                            object value = row[column];
                            if (identity.Exists(n => string.Equals(n, column.ColumnName, StringComparison.OrdinalIgnoreCase))
                                || (value == DBNull.Value && (options & SqlCeBulkCopyOptions.KeepNulls) == 0))
                                continue;
                            columns.Add("[" + column.ColumnName + "]");
                            values.Add("@p" + values.Count);
                            cmd.Parameters.AddWithValue(values[values.Count - 1], value);
                        }
                        cmd.CommandText = string.Format("INSERT INTO [{0}] ({1}) VALUES ({2})", DestinationTableName, string.Join(", ", columns), string.Join(", ", values));
                        cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
