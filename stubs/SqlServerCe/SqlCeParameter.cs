// Stand-in for System.Data.SqlServerCe (SQL Server Compact) handing on to SQLite through
// Microsoft.Data.Sqlite: a command parameter and the command's collection of them.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace System.Data.SqlServerCe
{
    public class SqlCeParameter : DbParameter
    {
        public SqlCeParameter()
        {
        }

        public SqlCeParameter(string parameterName, SqlDbType dbType, int size)
        {
            ParameterName = parameterName;
            SqlDbType = dbType;
            Size = size;
        }

        /// <summary>
        /// SqlDbType and DbType are separate properties in this stub, so setting one leaves the
        /// other unchanged, whereas SQL Server Compact keeps the two in step.
        /// </summary>
        public SqlDbType SqlDbType { get; set; } = SqlDbType.NVarChar;
        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
        public override object Value { get; set; }

        public override void ResetDbType()
        {
            DbType = DbType.String;
        }

        /// <summary>The value as SQLite stores it: blob, real, integer or text by SqlDbType; null stays null.</summary>
        internal object SqliteValue()
        {
            if (Value == null || Value == DBNull.Value)
                return DBNull.Value;
            switch (SqlDbType)
            {
                case SqlDbType.Image:
                case SqlDbType.VarBinary:
                    return (byte[])Value;
                case SqlDbType.Real:
                    return Convert.ToDouble(Value, CultureInfo.InvariantCulture);
                case SqlDbType.Int:
                    return Convert.ToInt64(Value, CultureInfo.InvariantCulture);
                case SqlDbType.NChar:
                case SqlDbType.VarChar:
                    return Convert.ToString(Value, CultureInfo.InvariantCulture);
                default:
                    return Value;
            }
        }
    }

    public class SqlCeParameterCollection : DbParameterCollection
    {
        readonly List<SqlCeParameter> items = new List<SqlCeParameter>();

        public SqlCeParameter Add(string parameterName, SqlDbType dbType, int size)
        {
            SqlCeParameter p = new SqlCeParameter(parameterName, dbType, size);
            items.Add(p);
            return p;
        }

        public override int Count => items.Count;
        public override object SyncRoot => ((ICollection)items).SyncRoot;
        public override bool IsFixedSize => false;
        public override bool IsReadOnly => false;
        public override bool IsSynchronized => false;

        public override int Add(object value)
        {
            items.Add((SqlCeParameter)value);
            return items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
                Add(value);
        }

        public override void Clear() => items.Clear();
        public override bool Contains(object value) => items.Contains(value as SqlCeParameter);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => items.GetEnumerator();
        public override int IndexOf(object value) => items.IndexOf(value as SqlCeParameter);
        public override int IndexOf(string parameterName) => items.FindIndex(p => p.ParameterName == parameterName);
        public override void Insert(int index, object value) => items.Insert(index, (SqlCeParameter)value);
        public override void Remove(object value) => items.Remove((SqlCeParameter)value);
        public override void RemoveAt(int index) => items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => items.RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => items[index];
        protected override DbParameter GetParameter(string parameterName) => items[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => items[index] = (SqlCeParameter)value;
        protected override void SetParameter(string parameterName, DbParameter value) => items[IndexOf(parameterName)] = (SqlCeParameter)value;
    }
}
