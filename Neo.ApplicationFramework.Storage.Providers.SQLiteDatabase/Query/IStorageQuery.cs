using System;
using System.Collections.Generic;
using System.Data;
using Neo.ApplicationFramework.Storage.Common;

namespace Neo.ApplicationFramework.Storage.Query
{
    /// <summary>
    /// Writes and reads the rows of a storage's tables.
    /// </summary>
    public interface IStorageQuery
    {
        void Insert(params IStorableItem[] storableItems);

        /// <summary>
        /// Writes the items; an item whose primary key is already there replaces that row only
        /// when overwrite is set.
        /// </summary>
        void Update(IEnumerable<IStorableItem> storableItems, bool overwrite);

        void Replace(IEnumerable<IStorableOverwriteItem> storableItems);

        void Delete(params IStorableItem[] storableItems);

        void Delete<T>(string tableName, params T[] primaryKeys);

        /// <summary>
        /// Deletes the rows that match, or with a top or sort columns the first top of them in
        /// that order; a top of 0 means no limit.
        /// </summary>
        void Delete(string tableName, WhereExpression whereExpression, int top, IEnumerable<SortColumn> sortColumns);

        /// <summary>
        /// Selects the columns (all when null) of the rows that match, and hands the reader to
        /// the callback.
        /// </summary>
        T Select<T>(Func<IDataReader, T> callback, string tableName, WhereExpression whereExpression, string[] columns, int top, IEnumerable<SortColumn> sortColumns);

        int MultipleSelectFactor { get; }

        bool Any(string tableName);

        long Count(string tableName, WhereExpression whereExpression);

        T MaxValue<T>(string tableName, string columnName, WhereExpression whereExpression);

        T MinValue<T>(string tableName, string columnName, WhereExpression whereExpression);

        /// <summary>
        /// Runs plain SQL and hands the reader to the factory.
        /// </summary>
        T SelectQuery<T>(Func<IDataReader, T> factory, string query);
    }
}
