namespace Neo.ApplicationFramework.Storage.Common
{
    /// <summary>
    /// An item that is stored as a row of its table. Its columns are its properties marked with
    /// <see cref="StoragePersistAttribute"/>, and those of the children in its properties marked
    /// with <see cref="StorageCollectionPersistAttribute"/>.
    /// </summary>
    public interface IStorableItem
    {
        string TableName { get; }

        /// <summary>
        /// The value of the property marked as primary key.
        /// </summary>
        object PrimaryKey { get; }
    }

    /// <summary>
    /// Writes its storable item over the row whose primary key is the overwrite key.
    /// </summary>
    public interface IStorableOverwriteItem : IStorableItem
    {
        object OverwriteKey { get; }

        /// <summary>
        /// True: the row with the overwrite key is updated, the primary key included, or the item
        /// is inserted when no such row exists. False: the item is written with the overwrite key
        /// as its primary key, replacing that row.
        /// </summary>
        bool OverwritePrimaryKey { get; }

        IStorableItem StorableItem { get; }
    }
}
