using System;
using System.Collections.Generic;

namespace Neo.ApplicationFramework.Storage.Common
{
    /// <summary>
    /// The tables and columns of a storage, as the storable items describe them.
    /// </summary>
    public interface IStorageScheme
    {
        void CreateTable(IStorableItem storableItem);

        void RemoveTable(string tableName);

        bool RenameTable(string oldTableName, string newTableName);

        bool TableExists(string tableName);

        /// <summary>
        /// Creates the item's table, or adds the columns that an existing table lacks.
        /// </summary>
        bool EnsureTable(IStorableItem storableItem);

        IEnumerable<string> GetTableNames();

        void AddColumn(string tableName, string columnName, Type dataType, bool useDefaultValue);

        void RemoveColumn(string tableName, string columnName);

        void RenameColumn(string tableName, string oldColumnName, string newColumnName);

        void ChangeColumnDataType(string tableName, string columnName, Type dataType);

        bool IsColumnDataType(string tableName, string columnName, Type dataType);

        IEnumerable<string> GetColumnNames(string tableName);

        string GetPrimaryKeyColumnName(string tableName);

        bool HasMatchingTable(IStorableItem storableItem);
    }
}
