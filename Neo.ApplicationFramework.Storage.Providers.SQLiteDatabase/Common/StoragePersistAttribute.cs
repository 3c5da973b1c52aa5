using System;

namespace Neo.ApplicationFramework.Storage.Common
{
    /// <summary>
    /// Marks a property of a storable item that is stored as a column.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class StoragePersistAttribute : Attribute
    {
        public bool PrimaryKey { get; set; }

        /// <summary>
        /// The storage numbers the primary key itself; the property should be a long.
        /// </summary>
        public bool AutoIncrement { get; set; }

        public IndexDirection Index { get; set; }
    }

    /// <summary>
    /// Marks a property that holds storable child items; each child is stored as one column of
    /// the parent's table, named after the child's table name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class StorageCollectionPersistAttribute : Attribute
    {
    }

    public enum IndexDirection
    {
        None,
        Asc,
        Desc
    }
}
