// Stand-in for System.Data.SqlServerCe (SQL Server Compact) handing on to SQLite through
// Microsoft.Data.Sqlite: fills a DataTable from a query.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    public class SqlCeDataAdapter : DbDataAdapter
    {
        public SqlCeDataAdapter(string selectCommandText, SqlCeConnection selectConnection)
        {
            SelectCommand = new SqlCeCommand(selectCommandText, selectConnection);
        }
    }
}
