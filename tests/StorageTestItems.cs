/*
 * Supplies the storable types and the storage fixture the storage tests share. Reading and
 * Setpoint describe tables through StoragePersist attributes, and Overwrite pairs an item with the
 * key of the row it should replace. TempStorage builds a real SQLite storage in a new temporary
 * folder, exposes it as IStorage, IStorageScheme and IStorageQuery, and deletes the folder on
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Host;
using Neo.ApplicationFramework.Storage.Common;
using Neo.ApplicationFramework.Storage.Query;
using Neo.ApplicationFramework.Storage.Settings;
using Neo.ApplicationFramework.Tools.Storage;

namespace Tests
{
    public enum Level
    {
        Low,
        High
    }

    public sealed class Reading : IStorableItem
    {
        /// <summary>
        /// TableName is settable so the same type can describe a second table, as
        /// SchemeCreatesChangesAndListsTables does with "Other".
        /// </summary>
        public string TableName { get; set; } = "Readings";

        public object PrimaryKey => Id;

        /// <summary>
        /// The database assigns Id on insert, so a batch of new Readings gets 1, 2, 3 and so on.
        /// DeleteByItemsKeysAndWhereWithTopAndSort copies these numbers back by hand before
        /// deleting by item.
        /// </summary>
        [StoragePersist(PrimaryKey = true, AutoIncrement = true)]
        public long Id { get; set; }

        /// <summary>
        /// This index shows up as Idx_Readings_Name, and its direction is carried over by column
        /// renames and legacy transfers.
        /// </summary>
        [StoragePersist(Index = IndexDirection.Desc)]
        public string Name { get; set; }

        [StoragePersist]
        public double Value { get; set; }

        /// <summary>
        /// Levels read back as their names, so rows show "Low" or "High".
        /// </summary>
        [StoragePersist]
        public Level Level { get; set; }
    }

    public sealed class Setpoint : IStorableItem
    {
        public string TableName => "Setpoints";

        public object PrimaryKey => Key;

        [StoragePersist(PrimaryKey = true)]
        public string Key { get; set; }

        [StoragePersist]
        public int Value { get; set; }
    }

    /// <summary>
    /// OverwriteKey names the existing row to replace. The tests show that OverwritePrimaryKey set
    /// to true gives that row the new item's key, while false keeps the old key.
    /// </summary>
    public sealed class Overwrite : IStorableOverwriteItem
    {
        public Overwrite(IStorableItem storableItem, object overwriteKey, bool overwritePrimaryKey)
        {
            StorableItem = storableItem;
            OverwriteKey = overwriteKey;
            OverwritePrimaryKey = overwritePrimaryKey;
        }

        public string TableName => StorableItem.TableName;

        public object PrimaryKey => StorableItem.PrimaryKey;

        public object OverwriteKey { get; }

        public bool OverwritePrimaryKey { get; }

        public IStorableItem StorableItem { get; }
    }

    /// <summary>
    /// A storage made as the runtime makes it: the provider that the platform factory registers,
    /// asked with settings shaped like the generated Globals' ones, in a folder of its own.
    /// </summary>
    public sealed class TempStorage : IDisposable
    {
        /// <summary>
        /// A GUID folder per instance keeps tests apart. "SQLite Database" selects the provider,
        /// and the storage name "Test" gives the file Test.db that FilePath assumes.
        /// </summary>
        public TempStorage(params IStorageProviderSetting[] settings)
        {
            Directory = Path.Combine(Path.GetTempPath(), "storage-" + Guid.NewGuid().ToString("N"));
            Settings = new LocallyHostedProjectStorageProviderSettings("SQLite Database", settings, Directory);
            Provider = Program.CreateStorageProvider(Settings);
            Storage = (ILocallyHostedStorage)Provider.CreateStorage("Test", Settings);
        }

        public string Directory { get; }

        public LocallyHostedProjectStorageProviderSettings Settings { get; }

        public IStorageProvider Provider { get; }

        public ILocallyHostedStorage Storage { get; }

        /// <summary>
        /// Life, Scheme and Query are the same object seen through three interfaces.
        /// </summary>
        public IStorage Life => Storage;

        public IStorageScheme Scheme => Storage;

        public IStorageQuery Query => Storage;

        public string FilePath => Path.Combine(Directory, "Test.db");

        /// <summary>
        /// The rows, each as its values joined with "|".
        /// </summary>
        public List<string> Rows(string table, WhereExpression where = null, string[] columns = null, int top = 0, params SortColumn[] sort) =>
            Query.Select(ReadRows, table, where, columns, top, sort.Length == 0 ? null : sort);

        /// <summary>
        /// Each row becomes its column values joined with "|", for example "1|a|0.5|Low".
        /// Convert.ToString turns a database NULL into an empty string.
        /// </summary>
        public static List<string> ReadRows(IDataReader reader)
        {
            var rows = new List<string>();
            while (reader.Read())
                rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader[i]))));
            return rows;
        }

        /// <summary>
        /// The storage is disposed first so the database file is released before the recursive
        /// delete, which also removes backups and copies.
        /// </summary>
        public void Dispose()
        {
            Storage.Dispose();
            System.IO.Directory.Delete(Directory, true);
        }
    }
}
