// Stand-in for System.Data.SqlServerCe (SQL Server Compact) handing on to SQLite through
// Microsoft.Data.Sqlite: a command on a SqlCeConnection.
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeCommand : DbCommand
    {
        SqlCeConnection connection;
        readonly SqlCeParameterCollection parameters = new SqlCeParameterCollection();

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            CommandText = commandText;
            this.connection = connection;
        }

        public new SqlCeParameterCollection Parameters => parameters;
        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbParameterCollection DbParameterCollection => parameters;

        protected override DbConnection DbConnection
        {
            get => connection;
            set => connection = (SqlCeConnection)value;
        }

        /// <summary>
        /// In this stub, getting the transaction always gives null and setting a non-null one
        /// throws NotSupportedException, whereas a SQL Server Compact command can run inside a
        /// SqlCeTransaction.
        /// </summary>
        protected override DbTransaction DbTransaction
        {
            get => null;
            set { if (value != null) throw new NotSupportedException(); }
        }

        public override void Cancel()
        {
            throw new NotSupportedException();
        }

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return new SqlCeParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return Build().ExecuteReader(behavior);
        }

        public override int ExecuteNonQuery()
        {
            using (SqliteCommand cmd = Build())
                return cmd.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            using (SqliteCommand cmd = Build())
                return cmd.ExecuteScalar();
        }

        /// <summary>The SQLite command: @@IDENTITY is the connection's last_insert_rowid(), parameters bound by their SqlDbType.</summary>
        SqliteCommand Build()
        {
            SqliteCommand cmd = connection.Inner.CreateCommand();
            cmd.CommandText = Regex.Replace(CommandText, "@@IDENTITY", "last_insert_rowid()", RegexOptions.IgnoreCase);
            cmd.CommandTimeout = CommandTimeout;
            foreach (SqlCeParameter p in parameters)
                cmd.Parameters.AddWithValue(p.ParameterName, p.SqliteValue());
            return cmd;
        }
    }
}
