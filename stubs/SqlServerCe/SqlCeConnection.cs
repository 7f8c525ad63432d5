// Stand-in for System.Data.SqlServerCe (SQL Server Compact) handing on to SQLite through
// Microsoft.Data.Sqlite: the connection to the local database file.
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : DbConnection
    {
        static readonly object CreateLock = new object();
        internal SqliteConnection Inner;

        static SqlCeConnection()
        {
            SQLitePCL.Batteries_V2.Init();
        }

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }
        public override string Database => "";
        public override string DataSource => FilePath(ConnectionString);
        public override string ServerVersion => Inner?.ServerVersion;
        public override ConnectionState State => Inner == null ? ConnectionState.Closed : Inner.State;

        /// <summary>Opens the file named by Data Source, creating it first from its schema script when it is missing.</summary>
        public override void Open()
        {
            string file = FilePath(ConnectionString);
            lock (CreateLock)
                if (!File.Exists(file))
                    Create(file);
            Inner = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadWrite }.ToString());
            Inner.Open();
        }

        public override void Close()
        {
            Inner?.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner?.Dispose();
            base.Dispose(disposing);
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotSupportedException();
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand(null, this);
        }

        /// <summary>The file of the Data Source key: |DataDirectory| is the application folder, backslashes
        /// become the platform separator; SQL CE's other keys (Max Database Size...) are ignored.</summary>
        internal static string FilePath(string connectionString)
        {
            string source = Convert.ToString(new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"]);
            const string dataDirectory = "|DataDirectory|";
            if (source.StartsWith(dataDirectory, StringComparison.OrdinalIgnoreCase))
            {
                string folder = AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? AppDomain.CurrentDomain.BaseDirectory;
                source = folder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar + source.Substring(dataDirectory.Length).TrimStart('\\', '/');
            }
            return Path.GetFullPath(source.Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>Creates the database file by running the .sql script of the same base name found beside
        /// it, else in the application folder's Data subfolder. WAL lets readers and a writer work at once.</summary>
        static void Create(string file)
        {
            string name = Path.GetFileNameWithoutExtension(file) + ".sql";
            string script = Path.Combine(Path.GetDirectoryName(file), name);
            if (!File.Exists(script))
                script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);
            if (!File.Exists(script))
                throw new FileNotFoundException("The database file cannot be found and there is no schema script " + name + " to create it.", file);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var cnn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadWriteCreate }.ToString()))
            {
                cnn.Open();
                SqliteCommand cmd = cnn.CreateCommand();
                cmd.CommandText = "PRAGMA journal_mode=WAL;\n" + File.ReadAllText(script);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
