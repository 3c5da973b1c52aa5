using System;
using System.Collections.Generic;
using System.Linq;
using Neo.ApplicationFramework.Storage.Common;

namespace Neo.ApplicationFramework.Storage.Providers.CommonDatabase
{
    /// <summary>
    /// A column of a table as the database reports it.
    /// </summary>
    public class ColumnInfo
    {
        public string ColumnName { get; set; }

        public Type ColumnType { get; set; }

        /// <summary>
        /// The declared type, such as "nvarchar(255)" or "INTEGER".
        /// </summary>
        public string SqlColumnTypeName { get; set; }

        public bool NotNull { get; set; }

        public bool IsPrimaryKey { get; set; }

        public bool IsAutoIncrement { get; set; }

        public string IndexName { get; set; }

        public IndexDirection IndexDirection { get; set; }
    }

    /// <summary>
    /// The columns of a table, in table order; the same instances are returned on every read.
    /// </summary>
    public class TableInfo
    {
        public TableInfo(IEnumerable<ColumnInfo> columnInfos)
        {
            ColumnInfos = columnInfos.ToList();
        }

        public IList<ColumnInfo> ColumnInfos { get; private set; }

        /// <summary>
        /// The first primary key column, or null when the table has none.
        /// </summary>
        public ColumnInfo PrimaryKeyColumnInfo
        {
            get { return ColumnInfos.FirstOrDefault(columnInfo => columnInfo.IsPrimaryKey); }
        }
    }
}
