using System;
using System.Collections.Generic;
using System.Data;
using Neo.ApplicationFramework.Storage.Common;
using Neo.ApplicationFramework.Storage.Query;

namespace Neo.ApplicationFramework.Storage.Legacy
{
    /// <summary>
    /// Table transfer through DataTables, as older storages did it.
    /// </summary>
    public interface IDatabaseManagerLegacy
    {
        StorageDataTable GetTableData(string tableName);

        /// <summary>
        /// Creates the table from the data table and its column types, and inserts its rows.
        /// </summary>
        void BulkInsertTableData(StorageDataTable storageDataTable);

        IDbDataAdapter CreateDataAdapter();

        void ClearTable(string tableName);

        void ClearTableAndResetPrimaryKey(string tableName);

        T SelectWithoutDotNetLock<T>(Func<IDataReader, T> callback, string tableName, WhereExpression whereExpression, string[] columns, int top, IEnumerable<SortColumn> sortColumns);
    }

    /// <summary>
    /// A table's rows and, when known, the storage types of its columns.
    /// </summary>
    public class StorageDataTable
    {
        public DataTable DataTable { get; set; }

        public IEnumerable<IStorageColumnType> ColumnTypes { get; set; }
    }

    public interface IStorageColumnType
    {
        string Name { get; }

        Type DataType { get; }

        bool IsPrimaryKey { get; }

        bool IsAutoIncrement { get; }

        IndexDirection IndexDirection { get; }
    }

    public class StorageColumnType : IStorageColumnType
    {
        public StorageColumnType(string name, Type dataType, bool isPrimaryKey, bool isAutoIncrement, IndexDirection indexDirection)
        {
            Name = name;
            DataType = dataType;
            IsPrimaryKey = isPrimaryKey;
            IsAutoIncrement = isAutoIncrement;
            IndexDirection = indexDirection;
        }

        public string Name { get; private set; }

        public Type DataType { get; private set; }

        public bool IsPrimaryKey { get; private set; }

        public bool IsAutoIncrement { get; private set; }

        public IndexDirection IndexDirection { get; private set; }
    }
}
