namespace Neo.ApplicationFramework.Storage.Providers.SQLiteDatabase
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Data;
    using System.Data.Common;
    using System.Data.SQLite;
    using System.Data.SqlTypes;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading;

    using Core.Api.DI.PlatformFactory;
    using Core.Api.Platform;
    using Core.Api.ProjectOutput;
    using Core.Utilities.Assertion;

    using Neo.ApplicationFramework.Storage.Common;
    using Neo.ApplicationFramework.Storage.Legacy;
    using Neo.ApplicationFramework.Storage.Providers.CommonDatabase;
    using Neo.ApplicationFramework.Storage.Providers.CommonDatabase.Query;
    using Neo.ApplicationFramework.Storage.Query;

    /// <summary>
    /// Represents a SQLite database.
    /// </summary>
    /// <remarks>
    /// Great resource of SQL commands
    /// http://www.sqlite.org/lang.html
    /// </remarks>
    [PlatformFactoryUsage(TargetPlatform.Windows, CpuArchitecture.All)]
    [CopyToOutput("System.Data.SQLite.dll")]
    [CopyToOutput("SQLite.Interop.099.dll")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [PlatformFactory(typeof(SQLiteDatabaseCF), typeof(IStorage), null, 0)]
    internal class SQLiteDatabaseCF : CommonDatabaseBase, ILocallyHostedStorage
    {
        #region Constants

        /// <summary>
        /// Tables whose names start with NEO_SYS are left out of the names listed here.
        /// </summary>
        private const string InformationSchema =
            "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'NEO_SYS%' ORDER BY name";

        /// <summary>
        /// Used by GetTableData to fill a DataTable with every row and column of one table, with
        /// the table name placed inside the brackets.
        /// </summary>
        private const string SelectFrom = "SELECT * FROM [{0}]";

        /// <summary>
        /// Prefix for the index names that the Index constructor builds when no name was read back
        /// from the database.
        /// </summary>
        private const string IndexPrefix = "Idx_";

        /// <summary>
        /// The placeholders are the table, the column and the mapped SQL type. AddColumn may append
        /// " DEFAULT 0", which gives for example ALTER TABLE [Log] ADD COLUMN [Value] int DEFAULT
        /// 0.
        /// </summary>
        private const string AlterTable = "ALTER TABLE [{0}] ADD COLUMN [{1}] {2}";

        // Fulhack för att åtgärda att ALTER TABLE inte tål Primary Key
        // Hämtat ifrån: http://www.sqlite.org/faq.html#q11
        private const string AlterTableThroughRecreation =
                "CREATE TABLE [{0}_New] ({1}); INSERT INTO [{0}_New] SELECT [{2}] FROM [{0}]; DROP TABLE [{0}]; ALTER TABLE [{0}_New] RENAME TO [{0}];";

        /// <summary>
        /// UpdateTableExistsCache runs this with single quotes in the name doubled. A found table
        /// returns its name as the scalar. A missing table returns no row, which ExecuteScalar
        /// reports as null.
        /// </summary>
        private const string GetTable = "SELECT name FROM sqlite_master WHERE type='table' AND name='{0}'";

        /// <summary>
        /// The fourth placeholder receives the IndexDirection value, so the stored SQL ends in text
        /// such as "[Time] Desc)". CreateIndicesFromReader parses the index name, the column and
        /// that last word back out of this exact shape.
        /// </summary>
        private const string CreateIndex = "CREATE INDEX [{0}] ON [{1}]([{2}] {3})";

        /// <summary>
        /// Returns the stored CREATE INDEX text of each index on the table. Indexes that SQLite
        /// creates itself for a PRIMARY KEY have no SQL text, and CreateIndicesFromReader skips
        /// those rows.
        /// </summary>
        private const string GetIndexInfo = "SELECT tbl_name, sql FROM sqlite_master WHERE type = 'index' AND tbl_name = '{0}'";

        /// <summary>
        /// Used by RemoveTable. Dropping a table in SQLite also drops its indexes.
        /// </summary>
        private const string DropTable = "DROP TABLE [{0}]";

        /// <summary>
        /// Start of the statement built by CreateBulkInsertCommandText, which then adds the column
        /// list and named @ parameters for the columns that are not auto increment.
        /// </summary>
        private const string InsertInto = "INSERT INTO [{0}]";

        /// <summary>
        /// Used by ClearTable. Without a WHERE clause, every row of the table is removed.
        /// </summary>
        private const string DeleteFrom = "DELETE FROM [{0}]";

        /// <summary>
        /// Run by IncrementalVacuum. Without a page count, SQLite returns every free page to the
        /// file system. It has effect only when auto_vacuum is INCREMENTAL, which OpenDatabase
        /// requests.
        /// </summary>
        private const string IncrementalVacuumString = "PRAGMA incremental_vacuum";

        /// <summary>
        /// Number of pages on the free list. IncrementalVacuum skips the vacuum when it is 0, and
        /// DoesDatabaseHaveManyFreePages divides it by the page count.
        /// </summary>
        private const string FreelistCount = "PRAGMA freelist_count";

        /// <summary>
        /// Total number of pages in the database file, used as the divisor in
        /// DoesDatabaseHaveManyFreePages.
        /// </summary>
        private const string PageCount = "PRAGMA Page_count";

        /// <summary>
        /// Points SQLite's temporary files at TempStoreDirectory. CreateTempStoreDirectory runs it
        /// on Windows CE only, with single quotes in the path doubled.
        /// </summary>
        private const string TempStorage = "PRAGMA temp_store_directory = '{0}'";

        private const char ParamPrefix = '@';

        /// <summary>
        /// Share of free pages above which DoesDatabaseHaveManyFreePages reports true. A value of
        /// 0.10 means more than one page in ten is unused.
        /// </summary>
        private const float FragmentedFactor = 0.10f;

        #endregion Constants

        #region Private Members

        private readonly Dictionary<string, TableInfo> m_TableCache;

        private bool m_IsWal;

        /// <summary>
        /// Holds generated SQL under keys made of the table name plus an operation suffix, such as
        /// "LogInsert" or "LogDelete". It is not cleared when the connection closes or the schema
        /// changes.
        /// </summary>
        private readonly Dictionary<string, string> m_SqlCommandTextLookup = new Dictionary<string, string>();

        /// <summary>
        /// Raised through the explicit IStorage.Created event when OpenDatabaseConnection made a
        /// new database file during the open.
        /// </summary>
        private event EventHandler m_StorageCreated;

        #endregion Private Members

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SQLiteDatabaseCF"/> class.
        /// </summary>
        /// <param name="name">
        /// The name of the database excluding file extension
        /// and path information.
        /// </param>
        /// <param name="backupAtStartup">
        /// Indicates whether the database should be backed up at startup.
        /// </param>
        /// <param name="maxSize">The maximum size of the storage in MB.</param>
        /// <param name="checkMaxSize">
        /// If true, <see cref="CommonDatabaseBase.MaxSize"/>
        /// is enforced.
        /// </param>
        /// <param name="rootDirectory">
        /// The root directory.
        /// </param>
        public SQLiteDatabaseCF(string name, bool backupAtStartup, int maxSize, bool checkMaxSize, string rootDirectory = null)
            : base(name, FileExtension, backupAtStartup, maxSize, checkMaxSize, rootDirectory)
        {
            BakFileExtension = "db-bak";

            // Table names are matched without regard to case, following the current culture.
            m_TableCache = new Dictionary<string, TableInfo>(StringComparer.CurrentCultureIgnoreCase);

            AdditionalDatabaseFileExtensions = SQLiteDatabaseConstantsCF.AdditionalDatabaseFileExtensions;

            // The connection starts without a connection string. OpenDatabase, RenameTable,
            // RemoveTable and ClearTableAndResetConnection set it from ConnectionString before
            // they open it.
            Connection = new SQLiteConnection();
        }

        #endregion Constructor

        #region Public Properties

        /// <summary>
        /// Static because it is passed to the base constructor in the constructor initializer,
        /// where instance members cannot be used.
        /// </summary>
        private static string FileExtension
        {
            get { return "db"; }
        }

        #endregion Public Properties

        #region Properties

        /// <summary>
        /// Wraps FilePath in single quotes for SQLiteConnection, so a file x.db gives data
        /// source='x.db'.
        /// </summary>
        private string ConnectionString
        {
            get
            {
                return
                    string.Format(CultureInfo.InvariantCulture, "data source='{0}'", FilePath);
            }
        }

        #endregion Properties

        #region Public Methods and Operators

        /// <inheritdoc />
        protected override void CloseConnection()
        {
            // Without a lock object there is nothing to synchronize on, so the close is skipped.
            if (DatabaseAccessLock == null)
            {
                return;
            }

            // The lock keeps the close from running while another call is using the connection.
            lock (DatabaseAccessLock)
            {
                CloseDatabaseConnection();
            }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public override void Dispose()
        {
            // The base class is disposed first, then the Windows CE temp directory is removed. On
            // other platforms DeleteTempStoreDirectory returns at once.
            base.Dispose();
            DeleteTempStoreDirectory();
        }

        #endregion

        #region Methods

        #region Interface Implementation

        #region IStorable

        string IStorage.Name
        {
            [DebuggerStepThrough]
            get { return Name; }
        }

        /// <summary>
        /// Reports the size that the base class keeps in StorageSize.
        /// </summary>
        long IStorage.Size
        {
            get { return StorageSize; }
        }

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "long", Justification = "Consistent with SqlServer storage.")]
        bool IStorage.SupportsDisk
        {
            get { return true; }
        }

        ulong IStorage.DiskSize
        {
            get
            {
                return DiskSize;
            }

            set
            {
                DiskSize = value;
            }
        }

        Func<string, ulong> IStorage.FreeDiskSpaceFunc
        {
            get { return FreeDiskSpaceFunc; }
            set { FreeDiskSpaceFunc = value; }
        }

        bool IStorage.SupportsSettingPageSize
        {
            get { return true; }
        }

        int IStorage.PageSize
        {
            get
            {
                return PageSize;
            }

            set
            {
                PageSize = value;
            }
        }

        int IStorage.FlushInterval
        {
            get { return 0; }
        }

        /// <summary>
        /// Subscribers are kept in m_StorageCreated and called from FireStorageCreated after a new
        /// file has been created and opened.
        /// </summary>
        event EventHandler IStorage.Created
        {
            add { m_StorageCreated += value; }
            remove { m_StorageCreated -= value; }
        }

        [DebuggerStepThrough]
        void IStorage.Delete()
        {
            DeleteDatabase();
        }

        [DebuggerStepThrough]
        bool IStorage.Exists()
        {
            return DatabaseExists();
        }

        [DebuggerStepThrough]
        bool IStorage.InternalBackupExists()
        {
            return InternalDatabaseBackupExists();
        }

        /// <summary>
        /// Opens the connection on demand. When it is already open the call returns at once, and a
        /// failed open ends in a StorageException.
        /// </summary>
        [DebuggerStepThrough]
        void IStorage.Open()
        {
            OpenDatabaseConnection();
        }

        /// <summary>
        /// Closing also disposes and replaces Connection and clears the table cache, so the next
        /// call reads table layouts again.
        /// </summary>
        [DebuggerStepThrough]
        void IStorage.Close()
        {
            CloseConnection();
        }

        /// <summary>
        /// Backup database to a file.
        /// </summary>
        /// <param name="destinationFilePath">
        /// The path to where the backup file should go.
        /// </param>
        [DebuggerStepThrough]
        public void Backup(string destinationFilePath)
        {
            CopyDatabase(destinationFilePath);
        }

        [DebuggerStepThrough]
        VerificationResult IStorage.Verify()
        {
            // Returns Ok without creating a file when no database exists. Otherwise the file is
            // opened, checked and closed again.
            return VerifyDatabase();
        }

        bool IStorage.BackupAtStartup
        {
            [DebuggerStepThrough]
            get
            {
                return BackupAtStartup;
            }
        }

        BackupResult IStorage.LatestBackupResult
        {
            [DebuggerStepThrough]
            get
            {
                return LatestBackupResult;
            }
        }

        [DebuggerStepThrough]
        BackupResult IStorage.InternalBackup(bool verifyBeforeBackup)
        {
            return InternalBackup(verifyBeforeBackup);
        }

        [DebuggerStepThrough]
        RestoreBackupResult IStorage.RestoreInternalBackup()
        {
            return RestoreInternalBackup();
        }

        bool IStorage.SupportsRepair
        {
            // Reported as false. Repair and RepairNeedsRootSpace throw NotImplementedException
            // when called.
            get { return false; }
        }

        bool IStorage.SupportsCleanup
        {
            get { return SupportsCleanup; }
        }

        void IStorage.Cleanup()
        {
            Cleanup();
        }

        bool IStorage.RepairNeedsRootSpace
        {
            get { throw new NotImplementedException("Respect that SupportsRepair is false"); }
        }

        bool IStorage.Repair()
        {
            throw new NotImplementedException("Respect that SupportsRepair is false");
        }

        bool IStorage.SupportsUpgrade
        {
            // Reported as false. Upgrade throws NotImplementedException when called.
            get { return false; }
        }

        void IStorage.Upgrade()
        {
            throw new NotImplementedException("Respect that SupportsUpgrade is false");
        }

        event EventHandler<StorageErrorEventArgs> IStorage.Error
        {
            add { ErrorEventHandler += value; }
            remove { ErrorEventHandler -= value; }
        }

        event EventHandler<StorageErrorRestoredEventArgs> IStorage.ErrorRestored
        {
            add { ErrorRestoredEventHandler += value; }
            remove { ErrorRestoredEventHandler -= value; }
        }

        #endregion

        /// <inheritdoc />
        IStorageScheme IStorage.Scheme
        {
            // The same instance serves as storage, scheme and query object, so all three share one
            // connection, one lock and one table cache.
            get { return this; }
        }

        /// <inheritdoc />
        IStorageQuery IStorage.Query
        {
            get { return this; }
        }

        #region IStorageScheme

        [DebuggerStepThrough]
        void IStorageScheme.CreateTable(IStorableItem storableItem)
        {
            CreateTable(storableItem);
        }

        [DebuggerStepThrough]
        void IStorageScheme.RemoveTable(string tableName)
        {
            RemoveTable(tableName);
        }

        [DebuggerStepThrough]
        bool IStorageScheme.RenameTable(string oldTableName, string newTableName)
        {
            return RenameTable(oldTableName, newTableName);
        }

        [DebuggerStepThrough]
        bool IStorageScheme.TableExists(string tableName)
        {
            return TableExists(tableName);
        }

        [DebuggerStepThrough]
        bool IStorageScheme.EnsureTable(IStorableItem storableItem)
        {
            // When the table already exists, its missing columns are added from the item.
            // Otherwise the table and its indexes are created.
            return EnsureTableExists(storableItem);
        }

        [DebuggerStepThrough]
        IEnumerable<string> IStorageScheme.GetTableNames()
        {
            return GetTableNames();
        }

        [DebuggerStepThrough]
        void IStorageScheme.AddColumn(string tableName, string columnName, Type dataType, bool useDefaultValue)
        {
            AddColumn(tableName, columnName, dataType, useDefaultValue);
        }

        [DebuggerStepThrough]
        void IStorageScheme.RemoveColumn(string tableName, string columnName)
        {
            RemoveColumn(tableName, columnName);
        }

        [DebuggerStepThrough]
        void IStorageScheme.RenameColumn(string tableName, string oldColumnName, string newColumnName)
        {
            // No data type is passed, so the column keeps its current SQL type while the table is
            // rebuilt under the new column name.
            RenameColumnAndChangeDataType(tableName, oldColumnName, newColumnName);
        }

        [DebuggerStepThrough]
        void IStorageScheme.ChangeColumnDataType(string tableName, string columnName, Type dataType)
        {
            // The old and new names are the same, so only the declared type changes during the
            // rebuild.
            RenameColumnAndChangeDataType(tableName, columnName, columnName, dataType);
        }

        [DebuggerStepThrough]
        bool IStorageScheme.IsColumnDataType(string tableName, string columnName, Type dataType)
        {
            return IsColumnDataType(tableName, columnName, dataType);
        }

        [DebuggerStepThrough]
        IEnumerable<string> IStorageScheme.GetColumnNames(string tableName)
        {
            return GetColumnNames(tableName);
        }

        [DebuggerStepThrough]
        string IStorageScheme.GetPrimaryKeyColumnName(string tableName)
        {
            return GetPrimaryKeyColumnName(tableName);
        }

        [DebuggerStepThrough]
        bool IStorageScheme.HasMatchingTable(IStorableItem storableItem)
        {
            return HasMatchingTable(storableItem);
        }

        #endregion

        #region IStorageQuery

        [DebuggerStepThrough]
        void IStorageQuery.Insert(params IStorableItem[] storableItems)
        {
            Insert(storableItems);
        }

        [DebuggerStepThrough]
        void IStorageQuery.Update(IEnumerable<IStorableItem> storableItems, bool overwrite)
        {
            // Plain items are written with INSERT OR REPLACE when overwrite is true and with
            // INSERT OR IGNORE otherwise.
            Upsert(overwrite, storableItems.ToArray());
        }

        [DebuggerStepThrough]
        void IStorageQuery.Replace(IEnumerable<IStorableOverwriteItem> storableItems)
        {
            // Each overwrite item carries the key of the row it replaces, and overwrite is forced
            // to true.
            Upsert(true, storableItems.ToArray());
        }

        [DebuggerStepThrough]
        void IStorageQuery.Delete(params IStorableItem[] storableItems)
        {
            Delete(storableItems);
        }

        [DebuggerStepThrough]
        void IStorageQuery.Delete<T>(string tableName, params T[] primaryKeys)
        {
            Delete(tableName, primaryKeys);
        }

        [DebuggerStepThrough]
        void IStorageQuery.Delete(string tableName, WhereExpression whereExpression, int top, IEnumerable<SortColumn> sortColumns)
        {
            // A top of 0 with no sort columns deletes every row that matches whereExpression, or
            // the whole table when whereExpression is null.
            Delete(tableName, whereExpression, top, sortColumns);
        }

        [DebuggerStepThrough]
        T IStorageQuery.Select<T>(
            Func<IDataReader, T> callback,
            string tableName,
            WhereExpression whereExpression,
            string[] columns,
            int top,
            IEnumerable<SortColumn> sortColumns)
        {
            // This variant holds DatabaseAccessLock around the query. SelectWithoutDotNetLock runs
            // the same Select without it.
            return SelectWithLock(callback, tableName, whereExpression, columns, top, sortColumns);
        }

        int IStorageQuery.MultipleSelectFactor
        {
            // 35 is the value reported to callers as the multiple-select factor.
            get { return 35; }
        }

        [DebuggerStepThrough]
        bool IStorageQuery.Any(string tableName)
        {
            return Any(tableName);
        }

        [DebuggerStepThrough]
        // ReSharper disable once IntroduceOptionalParameters.Global
        long IStorageQuery.Count(string tableName, WhereExpression whereExpression)
        {
            return Count(tableName, whereExpression);
        }

        T IStorageQuery.MaxValue<T>(
            string tableName,
            string columnName,
            WhereExpression whereExpression)
        {
            // MaxValue and MinValue share GetMinMaxValue and differ only in the isMax flag.
            return GetMinMaxValue<T>(tableName, columnName, true, whereExpression);
        }

        T IStorageQuery.MinValue<T>(
            string tableName,
            string columnName,
            WhereExpression whereExpression)
        {
            return GetMinMaxValue<T>(tableName, columnName, false, whereExpression);
        }

        T IStorageQuery.SelectQuery<T>(Func<IDataReader, T> factory, string query)
        {
            return Query(factory, query);
        }

        #endregion

        #region IDatabaseManagerLegacy

        StorageDataTable IDatabaseManagerLegacy.GetTableData(string tableName)
        {
            // Returns null when the DataTable could not be filled.
            return GetTableData(tableName);
        }

        void IDatabaseManagerLegacy.BulkInsertTableData(StorageDataTable storageDataTable)
        {
            BulkInsertTableData(storageDataTable);
        }

        IDbDataAdapter IDatabaseManagerLegacy.CreateDataAdapter()
        {
            return CreateDataAdapter();
        }

        [DebuggerStepThrough]
        void IDatabaseManagerLegacy.ClearTable(string tableName)
        {
            ClearTable(tableName);
        }

        [DebuggerStepThrough]
        void IDatabaseManagerLegacy.ClearTableAndResetPrimaryKey(string tableName)
        {
            // Clears the rows and reopens the connection. ClearTableAndResetConnection explains
            // how keys start over.
            ClearTableAndResetConnection(tableName);
        }

        [DebuggerStepThrough]
        T IDatabaseManagerLegacy.SelectWithoutDotNetLock<T>(
            Func<IDataReader, T> callback,
            string tableName,
            WhereExpression whereExpression,
            string[] columns,
            int top,
            IEnumerable<SortColumn> sortColumns)
        {
            // Runs without DatabaseAccessLock, so the caller must serialize access to the
            // connection itself.
            return Select(callback, tableName, whereExpression, columns, top, sortColumns);
        }

        #endregion

        #region IEnqueuedStorageOperations

        [DebuggerStepThrough]
        void IEnqueuedStorageOperations.EnqueueAsync(Action<IStorageQuery> actionToDo, Action actionWhenDone)
        {
            // Runs later on the action consumer with this storage as the query target.
            // actionWhenDone follows it.
            ActionConsumer.Enqueue(() => actionToDo(this), actionWhenDone, false);
        }

        [DebuggerStepThrough]
        void IEnqueuedStorageOperations.EnqueueSync(Action<IStorageQuery> actionToDo)
        {
            ActionConsumer.EnqueueSync(() => actionToDo(this));
        }

        int IEnqueuedStorageOperations.Count
        {
            [DebuggerStepThrough]
            get { return ActionConsumer.Count; }
        }

        #endregion

        /// <inheritdoc />
        string ILocallyHostedStorage.FileName
        {
            get
            {
                return FileName;
            }
        }

        /// <inheritdoc />
        string ILocallyHostedStorage.FileExtension
        {
            get
            {
                return FileExtension;
            }
        }

        /// <inheritdoc />
        string ILocallyHostedStorage.RootDirectory
        {
            get
            {
                return RootDirectory;
            }
        }

        #endregion Interface Implementation

        #region Scheme

        /// <summary>
        /// A null or empty name returns an empty list without touching the database. A table that
        /// does not exist also gives an empty list, through GetColumnInfos.
        /// </summary>
        private List<string> GetColumnNames(string tableName)
        {
            if (string.IsNullOrEmpty(tableName))
            {
                return new List<string>(0);
            }

            return GetColumnInfos(tableName).Select(columnInfo => columnInfo.ColumnName).ToList();
        }

        /// <summary>
        /// Returns the first column flagged as primary key, in table order. It returns an empty
        /// string when there is no such column or the table does not exist.
        /// </summary>
        private string GetPrimaryKeyColumnName(string tableName)
        {
            foreach (var columnInfo in GetColumnInfos(tableName).Where(columnInfo => columnInfo.IsPrimaryKey))
            {
                return columnInfo.ColumnName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Adds one column through ALTER TABLE inside a transaction. Nothing happens when the table
        /// is missing or already has the column.
        /// </summary>
        private void AddColumn(string tableName, string columnName, Type dataType, bool useDefaultValue)
        {
            lock (DatabaseAccessLock)
            {
                if (!TableExists(tableName))
                {
                    return;
                }

                if (ColumnExists(tableName, columnName))
                {
                    return;
                }

                // The type is mapped before the connection is opened, so an unsupported type
                // throws ArgumentOutOfRangeException before any SQL runs.
                var columnDefinition = DataTypeMapping(dataType);

                OpenDatabaseConnection();

                using (var transaction = Connection.BeginTransaction())
                {
                    using (var command = CreateCommand())
                    {
                        command.CommandText = string.Format(
                            CultureInfo.InvariantCulture,
                            AlterTable + (useDefaultValue ? " DEFAULT 0" : string.Empty),
                            tableName,
                            columnName,
                            columnDefinition);
                        command.Transaction = transaction;

                        ExecuteNonQuery(command);
                    }

                    transaction.Commit();
                }

                // The table entry is reset after the commit, so the next GetColumnInfos rereads
                // the layout, including the new column.
                InvalidateTableInfoCache(tableName);
            }
        }

        /// <summary>
        /// Removes the column by rebuilding the table from its remaining columns through
        /// AlterTableThroughRecreation, then recreates the indexes on those columns. Nothing
        /// happens when the table or the column does not exist.
        /// </summary>
        private void RemoveColumn(string tableName, string columnName)
        {
            lock (DatabaseAccessLock)
            {
                if (!TableExists(tableName))
                {
                    return;
                }

                if (!ColumnExists(tableName, columnName))
                {
                    return;
                }

                // This is evaluated lazily, but it reads the cached column list, which is not
                // invalidated until after the commit.
                var remainingColumnInfos = GetColumnInfos(tableName).Where(ci => !ci.ColumnName.Equals(columnName));

                // The connection is reopened so the schema rewrite starts from a fresh connection
                // and a cleared table cache. Closing the connection clears m_TableCache.
                CloseConnection();
                OpenDatabaseConnection();

                using (var transaction = Connection.BeginTransaction())
                {
                    try
                    {
                        // The indexes are read before the table is dropped, because dropping the
                        // table also drops its indexes. They are recreated after the commit,
                        // except for the index on the removed column.
                        var indices = ReadIndicesForTableFromDatabase(tableName).Where(ic => !ic.ColumnName.Equals(columnName));

                        using (var command = CreateCommand())
                        {
                            // The remaining names serve both as the SELECT list and as the new
                            // definitions. For table T with columns Id, A and B, removing A gives
                            // CREATE TABLE [T_New] with definitions for [Id] and [B], then INSERT
                            // INTO [T_New] SELECT [Id], [B] FROM [T]. After that the old table is
                            // dropped and the new one renamed.
                            command.CommandText = GetAlterTableCommandText(
                                tableName,
                                remainingColumnInfos.Select(ci => ci.ColumnName).ToArray(),
                                remainingColumnInfos);
                            command.Transaction = transaction;

                            ExecuteNonQuery(command);
                        }

                        transaction.Commit();

                        // The cache is invalidated before the indexes are recreated, so later
                        // lookups read the new schema.
                        InvalidateTableInfoCache(tableName);
                        CreateIndices(indices);
                    }
                    catch (StorageException exception)
                    {
                        // The error is logged and a rollback is tried. Nothing is rethrown to the
                        // caller.
                        HandleTransactionException(transaction, exception);
                    }
                    catch (SQLiteException exception)
                    {
                        HandleTransactionException(transaction, exception);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the table with one column renamed, retyped or both, copying the data by
        /// position and recreating the indexes under their old names. Nothing happens when the
        /// table or the old column is missing.
        /// </summary>
        private void RenameColumnAndChangeDataType(string tableName, string oldColumnName, string newColumnName, Type dataType = null)
        {
            if (!TableExists(tableName))
            {
                return;
            }

            if (!ColumnExists(tableName, oldColumnName))
            {
                return;
            }

            // Only the new name is checked for "]", since it is the one placed into the new table
            // definition.
            VerifyIdentifier(newColumnName, "newColumnName");

            lock (DatabaseAccessLock)
            {
                // The names are copied into a list before the column is edited below, so the
                // SELECT still uses the old name.
                var columnInfos = GetColumnInfos(tableName);
                IEnumerable<string> oldColumnNames = columnInfos.Select(ci => ci.ColumnName).ToList();

                var columnInfo = columnInfos.First(ci => ci.ColumnName.Equals(oldColumnName));
                // With no new type, the declared SQL type, such as nvarchar(255), is kept.
                // Otherwise the .NET type is mapped, for example int to "int".
                var sqlColumnTypeName = dataType == null ? columnInfo.SqlColumnTypeName : DataTypeMapping(dataType);

                // These edits change the ColumnInfo objects taken from the table cache.
                // CloseConnection just below clears the cache, so the edited objects remain only
                // in columnInfos, which supplies the new table definition.
                columnInfo.ColumnName = newColumnName;
                // ColumnType follows the SQL name through MapTypeToDbType, so "nvarchar(255)"
                // gives string and "int" gives int.
                columnInfo.ColumnType = DataTypeMapping(sqlColumnTypeName);
                columnInfo.SqlColumnTypeName = sqlColumnTypeName;

                CloseConnection();
                OpenDatabaseConnection();

                using (var transaction = Connection.BeginTransaction())
                {
                    try
                    {
                        var indices = ReadIndicesForTableFromDatabase(tableName);
                        // Index entries on the renamed column are pointed at the new name before
                        // the table is recreated. The old index names are kept.
                        indices.Where(ic => ic.ColumnName.Equals(oldColumnName)).ToList().ForEach(ic => ic.ColumnName = newColumnName);

                        using (var command = CreateCommand())
                        {
                            // The SELECT uses the old names in table order, while the definitions
                            // use the renamed column at the same position. The INSERT is therefore
                            // positional, and the data keeps its place.
                            command.CommandText = GetAlterTableCommandText(tableName, oldColumnNames.ToArray(), columnInfos);
                            command.Transaction = transaction;

                            ExecuteNonQuery(command);
                        }

                        transaction.Commit();

                        InvalidateTableInfoCache(tableName);
                        CreateIndices(indices);
                    }
                    catch (StorageException exception)
                    {
                        HandleTransactionException(transaction, exception);
                    }
                    catch (SQLiteException exception)
                    {
                        HandleTransactionException(transaction, exception);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the four-statement rebuild. Columns Id, an INTEGER primary key, and Name, an
        /// nvarchar(255), copied from the same names, give CREATE TABLE [T_New] ([Id] INTEGER
        /// PRIMARY KEY, [Name] nvarchar(255)); INSERT INTO [T_New] SELECT [Id], [Name] FROM [T];
        /// DROP TABLE [T]; ALTER TABLE [T_New] RENAME TO [T];
        /// </summary>
        private static string GetAlterTableCommandText(string tableName, string[] oldColumnNames, IEnumerable<ColumnInfo> newColumns)
        {
            var columnDefinitions = string.Join(
                ", ",
                newColumns.Select(ci => "[" + ci.ColumnName + "] " + ci.SqlColumnTypeName + (ci.NotNull ? " NOT NULL" : null) + (ci.IsPrimaryKey ? " PRIMARY KEY" : null)).ToArray());

            // Only the inner separators are added here. The template supplies the outer brackets
            // around the list.
            var oldColumns = string.Join("], [", oldColumnNames);

            return string.Format(CultureInfo.InvariantCulture, AlterTableThroughRecreation, tableName, columnDefinitions, oldColumns);
        }

        /// <summary>
        /// A column that an existing table lacks gives false. An existing column is compared
        /// through CompareTypes.
        /// </summary>
        private bool IsColumnDataType(string tableName, string columnName, Type dataType)
        {
            if (!TableExists(tableName))
            {
                // A missing table reports a match, so callers can create it from the item's types.
                return true;
            }

            VerifyColumnName(columnName);

            var columnNames = GetColumnNames(tableName);
            if (!columnNames.Contains(columnName))
            {
                return false;
            }

            foreach (var columnInfo in GetColumnInfos(tableName))
            {
                if (columnInfo.ColumnName == columnName)
                {
                    return CompareTypes(dataType, columnInfo);
                }
            }

            return false;
        }

        /// <summary>
        /// For other columns, the declared SQL type is compared with the mapped type, ignoring
        /// case. An int property therefore matches a column declared "INT" or "int", while a column
        /// declared nvarchar(50) does not match a string property, which maps to nvarchar(255).
        /// </summary>
        private bool CompareTypes(Type dataType, ColumnInfo columnInfo)
        {
            // An INTEGER primary key is an alias for the 64 bit row id
            if (columnInfo.IsPrimaryKey && columnInfo.SqlColumnTypeName.Equals("INTEGER"))
            {
                return dataType == typeof(long);
            }

            return string.Equals(columnInfo.SqlColumnTypeName, DataTypeMapping(dataType), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Nothing happens for a null item or an empty table name.
        /// </summary>
        private void CreateTable(IStorableItem storableItem)
        {
            lock (DatabaseAccessLock)
            {
                if (storableItem == null || string.IsNullOrEmpty(storableItem.TableName))
                {
                    return;
                }

                OpenDatabaseConnection();

                using (var command = CreateCommand())
                {
                    // The statement is built from the item's persistent properties, and collection
                    // children become columns. A failing CREATE is logged by ExecuteNonQuery
                    // rather than thrown.
                    command.CommandText = GetCreateTableCommandString(storableItem);

                    ExecuteNonQuery(command);
                }

                // Indexes are created after the table, because CREATE INDEX needs the table to
                // exist.
                CreateIndices(storableItem);

                // Loading the layout here puts a TableInfo in the cache, so later TableExists and
                // GetColumnInfos calls need no query.
                UpdateTableInfoCache(storableItem.TableName);
            }
        }

        /// <summary>
        /// Creates one index for each persistent property whose Index is not None, named after the
        /// property. For example, property Time of table Log gives Idx_Log_Time.
        /// </summary>
        private void CreateIndices(IStorableItem storableItem)
        {
            var persistentPropertyInfos = GetPersistentPropertyInfos(storableItem.GetType());

            var indices = persistentPropertyInfos
                .Where(propertyInfo => propertyInfo.Index != IndexDirection.None)
                .Select(propertyInfo => new Index(storableItem.TableName, propertyInfo.PropertyInfo.Name, propertyInfo.Index));

            CreateIndices(indices);
        }

        /// <summary>
        /// Runs one CREATE INDEX per entry on the open connection. A failing statement, such as one
        /// for an index name that already exists, is logged, and the loop goes on with the next
        /// index.
        /// </summary>
        private void CreateIndices(IEnumerable<Index> indices)
        {
            lock (DatabaseAccessLock)
            {
                OpenDatabaseConnection();

                foreach (var index in indices)
                {
                    VerifyTableName(index.TableName);
                    VerifyColumnName(index.ColumnName);

                    using (var command = CreateCommand())
                    {
                        // For table Log, column Time and direction Desc, this gives CREATE INDEX
                        // [Idx_Log_Time] ON [Log]([Time] Desc).
                        command.CommandText = string.Format(
                            CultureInfo.InvariantCulture,
                            CreateIndex,
                            index.IndexName,
                            index.TableName,
                            index.ColumnName,
                            index.IndexDirection);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only after the rename ran without a SQLite error. It returns false when the
        /// old table is missing or the new name is already taken.
        /// </summary>
        private bool RenameTable(string oldTableName, string newTableName)
        {
            VerifyIdentifier(oldTableName, "oldTableName");
            VerifyIdentifier(newTableName, "newTableName");

            lock (DatabaseAccessLock)
            {
                var renamed = false;

                if (TableExists(oldTableName) && !TableExists(newTableName))
                {
                    try
                    {
                        // The connection is closed and reopened around the schema change so the
                        // rename runs on a fresh connection.
                        CloseConnection();

                        Connection.ConnectionString = ConnectionString;
                        Connection.Open();

                        using (var command = CreateCommand())
                        {
                            command.CommandText = string.Format(CultureInfo.InvariantCulture, "ALTER TABLE [{0}] RENAME TO [{1}]", oldTableName, newTableName);
                            // This runs on the command directly, not through the helper, so a
                            // SQLite error reaches the catch below and renamed stays false.
                            command.ExecuteNonQuery();
                        }

                        Connection.Close();

                        OpenDatabaseConnection();

                        // The cache entry moves with the table. The old name is forgotten, and the
                        // new one is loaded with its layout.
                        RemoveTableFromCache(oldTableName);
                        UpdateTableInfoCache(newTableName);

                        renamed = true;
                        OutOfDiskSpace = false;
                    }
                    catch (SQLiteException exception)
                    {
                        HandleSqlErrors(exception);
                    }
                }

                return renamed;
            }
        }

        /// <summary>
        /// Drops an existing table and forgets it in the cache. VerifyTableName lets a null name
        /// through, and the empty check inside the lock then makes the call do nothing.
        /// </summary>
        private void RemoveTable(string tableName)
        {
            VerifyTableName(tableName);

            lock (DatabaseAccessLock)
            {
                if (string.IsNullOrEmpty(tableName))
                {
                    return;
                }

                if (TableExists(tableName))
                {
                    try
                    {
                        CloseConnection();

                        Connection.ConnectionString = ConnectionString;
                        Connection.Open();

                        using (var command = CreateCommand())
                        {
                            command.CommandText = string.Format(CultureInfo.InvariantCulture, DropTable, tableName);
                            // This runs on the command directly, so a SQLite error reaches the
                            // catch, which logs it and sets OutOfDiskSpace for a full disk.
                            command.ExecuteNonQuery();
                        }

                        Connection.Close();
                        OutOfDiskSpace = false;
                    }
                    catch (SQLiteException exception)
                    {
                        HandleSqlErrors(exception);
                    }

                    // The table is dropped from the cache even if the DROP failed and the error
                    // was logged.
                    RemoveTableFromCache(tableName);
                }
            }
        }

        private bool TableExists(string tableName)
        {
            if (string.IsNullOrEmpty(tableName))
            {
                return false;
            }

            lock (DatabaseAccessLock)
            {
                // An entry with a null value means the table exists but its layout is not loaded.
                // A missing key triggers a lookup in sqlite_master, which adds a null entry only
                // when the table is found.
                if (!m_TableCache.ContainsKey(tableName) || m_TableCache[tableName] == null)
                {
                    UpdateTableExistsCache(tableName);
                }

                return m_TableCache.ContainsKey(tableName);
            }
        }

        /// <summary>
        /// When the table exists, only missing columns are added. A column whose type differs is
        /// left as it is, and true is returned.
        /// </summary>
        private bool EnsureTableExists(IStorableItem storableItem)
        {
            if (TableExists(storableItem.TableName))
            {
                StorableItemMatchTableRecursive(storableItem, null, true);
                return true;
            }

            CreateTable(storableItem);
            // This re-checks the table, because CreateTable logs SQL errors instead of throwing
            // them.
            return TableExists(storableItem.TableName);
        }

        /// <summary>
        /// A table matches when its column count equals the item's persistent property count and
        /// each property, collection children included, passes the type check.
        /// </summary>
        private bool HasMatchingTable(IStorableItem storableItem)
        {
            if (TableExists(storableItem.TableName))
            {
                var columnNames = GetColumnNames(storableItem.TableName);
                var persistentPropertyCount = PersistentPropertyInfoHelper.GetPersistentPropertyCount(storableItem);

                // A column count different from the property count means a mismatch, even before
                // any types are compared.
                if (columnNames.Count != persistentPropertyCount)
                {
                    return false;
                }

                return StorableItemMatchTableRecursive(storableItem, null, false);
            }

            return false;
        }

        /// <summary>
        /// Walks the item's persistent properties. Plain properties are checked or corrected
        /// against their own table. Collection properties recurse with the item's table name, so
        /// each child maps to a column of that parent table.
        /// </summary>
        private bool StorableItemMatchTableRecursive(IStorableItem storableItem, string parentTableName, bool autoCorrect)
        {
            var isCollectionItem = !string.IsNullOrEmpty(parentTableName);
            var persistentPropertyInfos = GetPersistentPropertyInfos(storableItem.GetType());

            foreach (var persistentPropertyInfo in persistentPropertyInfos)
            {
                if (persistentPropertyInfo.IsCollection)
                {
                    // A collection property whose value is null is skipped and counts as matching.
                    var collection = (IEnumerable)persistentPropertyInfo.PropertyInfo.GetValue(storableItem, null);
                    if (collection != null)
                    {
                        foreach (IStorableItem childItem in collection)
                        {
                            // In autoCorrect mode a mismatch never stops the loop, so every child
                            // gets its missing column added.
                            if (!StorableItemMatchTableRecursive(childItem, storableItem.TableName, autoCorrect) && !autoCorrect)
                            {
                                return false;
                            }
                        }
                    }
                }
                else
                {
                    var tableName = storableItem.TableName;
                    var columnName = persistentPropertyInfo.PropertyInfo.Name;
                    var dataType = persistentPropertyInfo.PropertyInfo.PropertyType;

                    // This mirrors how collection children are written: each child maps to one
                    // column of the parent table, named by its TableName, and its type is taken
                    // from the runtime value.
                    if (isCollectionItem)
                    {
                        // Collection items are stored as a column in the parent table
                        tableName = parentTableName;
                        columnName = storableItem.TableName;

                        // The child's runtime value decides the type. For example, a child that
                        // holds a boxed double is checked against a column of type float.
                        var value = persistentPropertyInfo.PropertyInfo.GetValue(storableItem, null);
                        if (value != null)
                        {
                            dataType = value.GetType();
                        }
                        else if (autoCorrect)
                        {
                            dataType = DBNull.Value.GetType();
                        }
                        else
                        {
                            // When the child's value is null and no correction is made, the type
                            // cannot be checked, so the whole item is treated as matching. Later
                            // properties are not checked.
                            return true;
                        }
                    }

                    // In autoCorrect mode, a missing column is added without a default value, and
                    // the types of existing columns are not compared.
                    if (autoCorrect)
                    {
                        if (!ColumnExists(tableName, columnName))
                        {
                            AddColumn(tableName, columnName, dataType, false);
                        }
                    }
                    else if (!IsColumnDataType(tableName, columnName, dataType))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        #endregion Scheme

        #region Query

        /// <summary>
        /// Writes all items in one transaction, using one reused command per group of equal table
        /// and type. A null array makes Any throw ArgumentNullException, and an empty one does
        /// nothing.
        /// </summary>
        private void Insert(params IStorableItem[] storableItems)
        {
            if (!storableItems.Any())
            {
                return;
            }

            lock (DatabaseAccessLock)
            {
                CheckDatabaseSizeIfTimeout();
                OpenDatabaseConnection();

                // The cast gives a SQLiteTransaction, which the SQLiteCommand below needs for its
                // Transaction property.
                using (var transaction = ((SQLiteConnection)Connection).BeginTransaction())
                {
                    try
                    {
                        var storableItemGroups = DivideStorableItemsIntoSubEnumerablesOnTableName(storableItems);

                        foreach (var storableItemGroup in storableItemGroups)
                        {
                            using (var command = (SQLiteCommand)CreateCommand())
                            {
                                command.Transaction = transaction;
                                // The insert text is built from the first item of the group and
                                // reused for all of them. Auto-increment columns are left out, so
                                // SQLite assigns those values.
                                command.CommandText = GetInsertCommandText(storableItemGroup[0]);

                                var isFirstItem = true;
                                foreach (var storableItem in storableItemGroup)
                                {
                                    var index = 0;
                                    // The number of values must equal the number of ? marks in the
                                    // command text. Both leave out the auto increment key, the
                                    // text by the column's IsAutoIncrement and the values by the
                                    // property's IsAutoIncremented flag. The index starts at 0
                                    // again for each item.
                                    SetParametersRecursive(command, storableItem, isFirstItem, ref index, false, true, null, false);
                                    // This runs directly, so a SQLite error leaves both loops and
                                    // reaches the catch, which rolls back every group of this
                                    // call.
                                    command.ExecuteNonQuery();
                                    isFirstItem = false;
                                }
                            }
                        }

                        transaction.Commit();
                        OutOfDiskSpace = false;
                    }
                    catch (SQLiteException exception)
                    {
                        HandleTransactionException(transaction, exception);
                    }
                }
            }
        }

        private static IEnumerable<IStorableItem[]> DivideStorableItemsIntoSubEnumerablesOnTableName(IEnumerable<IStorableItem> items)
        {
            // Items are grouped by both table and type, so items in a group share one column and
            // parameter layout.
            return items
                .GroupBy(si => new { si.TableName, TypeName = si.GetType().Name })
                .Select(g => g.ToArray());
        }

        /// <summary>
        /// Writes items with INSERT OR REPLACE, with INSERT OR IGNORE, or with an UPDATE followed
        /// by a guarded INSERT, all inside one transaction.
        /// </summary>
        private void Upsert(bool overwrite, params IStorableItem[] storableItems)
        {
            if (!storableItems.Any())
            {
                return;
            }

            lock (DatabaseAccessLock)
            {
                CheckDatabaseSizeIfTimeout();
                OpenDatabaseConnection();

                using (var transaction = ((SQLiteConnection)Connection).BeginTransaction())
                {
                    try
                    {
                        var storableItemGroups = DivideStorableItemsIntoSubEnumerablesOnTableName(storableItems);

                        foreach (var storableItemGroup in storableItemGroups)
                        {
                            using (var command = (SQLiteCommand)CreateCommand())
                            {
                                command.Transaction = transaction;

                                var isFirstItem = true;
                                var previousOverwritePrimaryKey = false;

                                foreach (var item in storableItemGroup)
                                {
                                    object overwriteKey;
                                    bool overwritePrimaryKey;
                                    IStorableItem storableItem;

                                    // An overwrite item wraps the real item together with the key
                                    // of the row it replaces and the mode used for that key.
                                    var overwriteItem = item as IStorableOverwriteItem;
                                    if (overwriteItem != null)
                                    {
                                        overwriteKey = overwriteItem.OverwriteKey;
                                        overwritePrimaryKey = overwriteItem.OverwritePrimaryKey;
                                        storableItem = overwriteItem.StorableItem;
                                    }
                                    else
                                    {
                                        overwriteKey = null;
                                        overwritePrimaryKey = false;
                                        storableItem = item;
                                    }

                                    var index = 0;
                                    // Values are bound before the command text is chosen, because
                                    // GetUpsertCommandText picks the columns from
                                    // command.Parameters.Count. In primary-key overwrite mode, n
                                    // values become 2n + 1 parameters, so that is the count
                                    // compared with the table's column count.
                                    SetParametersRecursive(command, storableItem, isFirstItem, ref index, false, false, overwriteKey, overwritePrimaryKey);

                                    // The command text is rebuilt only when the overwrite mode
                                    // changes, because the parameter layout differs. With
                                    // overwritePrimaryKey the parameters are the values, then
                                    // oldPrimaryKey, then the values again, matching the UPDATE
                                    // ... WHERE pk = ? followed by the guarded INSERT.
                                    if (isFirstItem || overwritePrimaryKey != previousOverwritePrimaryKey)
                                    {
                                        command.CommandText = GetUpsertCommandText(storableItem, overwrite, overwritePrimaryKey, command.Parameters.Count);
                                    }

                                    // A SQLite error here leaves both loops and reaches the catch,
                                    // which rolls back every group written in this call.
                                    command.ExecuteNonQuery();

                                    isFirstItem = false;
                                    previousOverwritePrimaryKey = overwritePrimaryKey;
                                }
                            }
                        }

                        transaction.Commit();
                        OutOfDiskSpace = false;
                    }
                    catch (SQLiteException exception)
                    {
                        HandleTransactionException(transaction, exception);
                    }
                }
            }
        }

        /// <summary>
        /// Items are deleted by their PrimaryKey values, in one transaction per group. The table
        /// name is taken from the first item of the group.
        /// </summary>
        private void Delete(params IStorableItem[] storableItems)
        {
            if (!storableItems.Any())
            {
                return;
            }

            var storableItemGroups = DivideStorableItemsIntoSubEnumerablesOnTableName(storableItems);
            foreach (var storableItemGroup in storableItemGroups)
            {
                Delete<object>(storableItemGroup[0].TableName, storableItemGroup.Select(si => si.PrimaryKey).ToArray());
            }
        }

        /// <summary>
        /// Deletes rows by primary key in one transaction. A missing table or an empty key array
        /// does nothing.
        /// </summary>
        private void Delete<T>(string tableName, params T[] primaryKeys)
        {
            if (!TableExists(tableName))
            {
                return;
            }

            if (!primaryKeys.Any())
            {
                return;
            }

            lock (DatabaseAccessLock)
            {
                OpenDatabaseConnection();

                using (var transaction = Connection.BeginTransaction())
                {
                    try
                    {
                        DoDelete(tableName, transaction, primaryKeys);
                        transaction.Commit();
                    }
                    catch (SQLiteException exception)
                    {
                        HandleTransactionException(transaction, exception);
                    }
                }

                CheckDatabaseSizeIfTimeout();
            }
        }

        /// <summary>
        /// A negative top throws before anything else, and a missing table does nothing.
        /// </summary>
        private void Delete(string tableName, WhereExpression whereExpression, int top, IEnumerable<SortColumn> sortColumns)
        {
            if (top < 0)
            {
                throw new ArgumentOutOfRangeException("top", "Negative top value.");
            }

            if (!TableExists(tableName))
            {
                return;
            }

            lock (DatabaseAccessLock)
            {
                OpenDatabaseConnection();

                using (var command = (SQLiteCommand)CreateCommand())
                {
                    // The 120 is only an initial buffer size. It is not a limit on the length of
                    // the statement.
                    var builder = new StringBuilder(" DELETE FROM [", 120);
                    builder.Append(tableName);
                    builder.Append("]");

                    // LIMIT and ORDER BY are not used directly on DELETE. Instead, the primary
                    // keys of the rows to delete are picked by a subselect that carries the
                    // filter, sort and limit. The WHERE parameters are bound once either way,
                    // because the subselect holds the only WHERE clause.
                    if (top != 0 || sortColumns != null)
                    {
                        // For a top of 10 sorted by Time on table Log with key Id, the text
                        // becomes DELETE FROM [Log] WHERE [Id] IN (SELECT [Id] FROM [Log] ORDER BY
                        // [Time] LIMIT 10).
                        var primaryKeyColumnInfo = GetPrimaryKeyColumnInfo(tableName);
                        builder.Append(" WHERE [").Append(primaryKeyColumnInfo.ColumnName).Append("] IN (");
                        builder.Append(GetSelectString(tableName, new[] { primaryKeyColumnInfo.ColumnName }, whereExpression, top, sortColumns));
                        builder.Append(") ");
                    }
                    else if (whereExpression != null)
                    {
                        builder.Append(WhereExpressionSerializer.ToParameterizedWhereString(whereExpression));
                    }

                    if (whereExpression != null)
                    {
                        WhereExpressionSerializer.SetParameters(whereExpression, command.Parameters.AddWithValue);
                    }

                    command.CommandText = builder.ToString();
                    // This runs through the helper, so a SQLite error is logged and not thrown.
                    ExecuteNonQuery(command);
                }

                CheckDatabaseSizeIfTimeout();
            }
        }

        /// <summary>
        /// Returns INSERT text with one ? for each column that is not auto increment, in table
        /// order, and first creates the table from the item if it does not exist. For table Log
        /// with columns Id (auto increment), Time and Value, this gives INSERT INTO [Log] ([Time],
        /// [Value]) VALUES (?, ?);
        /// </summary>
        private string GetInsertCommandText(IStorableItem storableItem)
        {
            string commandText;
            // The key depends on the table alone, so items of different types that write the same
            // table share one INSERT text.
            var lookupKey = storableItem.TableName + "Insert";

            if (m_SqlCommandTextLookup.TryGetValue(lookupKey, out commandText))
            {
                return commandText;
            }

            if (!TableExists(storableItem.TableName))
            {
                CreateTable(storableItem);
            }

            var columnInfos = GetColumnInfos(storableItem.TableName).Where(ci => !ci.IsAutoIncrement);

            var builder = new StringBuilder("INSERT INTO [");
            builder.Append(storableItem.TableName);
            builder.Append("] ([");
            builder.Append(string.Join("], [", columnInfos.Select(ci => ci.ColumnName).ToArray()));
            builder.Append("]) VALUES (");

            for (var i = 0; i < columnInfos.Count(); i++)
            {
                if (i > 0)
                {
                    builder.Append(", ");
                }

                // The ? marks are bound by position, so parameter names play no part in this
                // statement.
                builder.Append("?");
            }

            builder.Append(");");

            commandText = builder.ToString();
            // Once built, the text is kept for the table under this key for the life of the
            // instance. Columns added later are not picked up by this cached text.
            m_SqlCommandTextLookup.Add(lookupKey, commandText);

            return commandText;
        }

        /// <summary>
        /// Builds the upsert text for one table, item type and pair of flags. For table Log with
        /// columns Id and Value and overwrite true, the text is INSERT OR REPLACE INTO [Log] ([Id],
        /// [Value]) SELECT ?, ?; With overwritePrimaryKey it becomes UPDATE [Log] SET [Id] = ?,
        /// [Value] = ? WHERE [Id] = ?; INSERT INTO [Log] ([Id], [Value]) SELECT ?, ? WHERE
        /// changes() = 0;
        /// </summary>
        private string GetUpsertCommandText(IStorableItem storableItem, bool overwrite, bool overwritePrimaryKey, int parameterLength)
        {
            string commandText;
            // The cache key covers the table, the item type and both flags, because each
            // combination produces different SQL. Entries are never removed here, so a later
            // schema change keeps the old text under the same key.
            var lookupKey = string.Concat(storableItem.TableName, storableItem.GetType().Name, "Upsert", overwrite, overwritePrimaryKey);

            if (m_SqlCommandTextLookup.TryGetValue(lookupKey, out commandText))
            {
                return commandText;
            }

            // Creating the table, or adding its missing columns, here keeps the column list below
            // in step with the item.
            EnsureTableExists(storableItem);

            // The parameter count decides which columns are written. When it equals the table's
            // column count, every column is used in table order. Otherwise only the columns that
            // match a property name are used, in property order.
            var columnInfos = GetRequiredColumnInfos(storableItem, parameterLength);

            var builder = new StringBuilder();

            if (overwritePrimaryKey)
            {
                var primaryKeyColumnInfo = GetPrimaryKeyColumnInfo(storableItem.TableName);

                builder.Append("UPDATE [");
                builder.Append(storableItem.TableName);
                builder.Append("] SET [");
                builder.Append(string.Join("] = ?, [", columnInfos.Select(ci => ci.ColumnName).ToArray()));
                builder.Append("] = ? WHERE [");
                builder.Append(primaryKeyColumnInfo.ColumnName);
                builder.Append("] = ?;");
                builder.Append(" INSERT INTO [");
            }
            else
            {
                builder.Append(" INSERT OR ");
                // REPLACE removes a row that conflicts on a unique or primary key and inserts the
                // new one. IGNORE keeps the existing row and skips the insert.
                builder.Append(overwrite ? "REPLACE" : "IGNORE");
                builder.Append(" INTO [");
            }

            builder.Append(storableItem.TableName);
            builder.Append("] ([");
            builder.Append(string.Join("], [", columnInfos.Select(ci => ci.ColumnName).ToArray()));
            builder.Append("]) SELECT ");

            for (var i = 0; i < columnInfos.Count(); i++)
            {
                if (i > 0)
                {
                    builder.Append(", ");
                }

                builder.Append("?");
            }

            // changes() counts the rows changed by the UPDATE just before it. The INSERT runs only
            // when that UPDATE matched no row, which gives an update-or-insert within a single
            // command.
            builder.Append(overwritePrimaryKey ? " WHERE changes() = 0;" : ";");

            commandText = builder.ToString();
            m_SqlCommandTextLookup.Add(lookupKey, commandText);

            return commandText;
        }

        /// <summary>
        /// Binds the item's values to the command in property order. A collection property's
        /// children are bound where that property stands, and each child maps to one column. The
        /// first item of a group creates the parameters p0, p1 and so on, and later items overwrite
        /// them by position.
        /// </summary>
        private void SetParametersRecursive(
            SQLiteCommand command,
            IStorableItem storableItem,
            bool isFirstItem,
            ref int index,
            bool isCollectionItem = false,
            bool skipAutoIncrementColumn = true,
            object key = null,
            bool overwritePrimaryKey = false)
        {
            var persistentPropertyInfos = GetPersistentPropertyInfos(storableItem.GetType());

            // The supplied key replaces the primary-key value only for a plain overwrite. With
            // overwritePrimaryKey the key is bound separately as oldPrimaryKey.
            var replacePrimaryKey = !isCollectionItem && !overwritePrimaryKey && key != null;
            string primaryKeyColumnName = null;
            if (replacePrimaryKey)
            {
                primaryKeyColumnName = GetPrimaryKeyColumnInfo(storableItem.TableName).ColumnName;
            }

            foreach (var persistentPropertyInfo in persistentPropertyInfos)
            {
                if (persistentPropertyInfo.IsCollection)
                {
                    var collection = persistentPropertyInfo.PropertyInfo.GetValue(storableItem, null) as IEnumerable;
                    if (collection != null)
                    {
                        foreach (IStorableItem childItem in collection)
                        {
                            // Children are bound as collection items, so their values are always
                            // taken even when they are flagged auto increment, and no key
                            // replacement applies to them.
                            SetParametersRecursive(command, childItem, isFirstItem, ref index, true, true, null, false);
                        }
                    }
                }
                else if (isCollectionItem || !skipAutoIncrementColumn || !persistentPropertyInfo.IsAutoIncremented)
                {
                    // With a plain overwrite key, the primary-key property is bound to that key
                    // instead of its own value. For key 7 and property Id, 7 is bound in Id's
                    // position.
                    var value = replacePrimaryKey && persistentPropertyInfo.PropertyInfo.Name.Equals(primaryKeyColumnName)
                        ? key
                        : EnsureCorrectValue(persistentPropertyInfo.PropertyInfo.GetValue(storableItem, null));

                    if (isFirstItem)
                    {
                        // The names p0, p1 and so on do not appear in the SQL, which uses ? marks,
                        // so binding goes by position in Parameters.
                        command.Parameters.Add(new SQLiteParameter("p" + index, value));
                    }
                    else
                    {
                        // Items after the first reuse the parameters created for the first item,
                        // matched by position. Every item in a group must therefore produce the
                        // same number of values in the same order. Grouping by table and type name
                        // only partly ensures this, because collection properties can hold a
                        // different number of children per item.
                        command.Parameters[index].Value = value;
                    }

                    index++;
                }
            }

            // For a primary-key overwrite the parameters bound so far are followed by the old key
            // and by a second copy of every value. For example, three values p0..p2 become p0, p1,
            // p2, oldPrimaryKey, p3, p4, p5. The UPDATE binds the first three values and the old
            // key, and the INSERT binds the last three. Once an earlier item of the group has
            // added them, a later item only sets their values.
            if (overwritePrimaryKey && command.Parameters.Count > index)
            {
                // Later items refresh the old key slot and copy the first index values into the
                // second half.
                command.Parameters[index].Value = key;

                for (var i = 0; i < index; i++)
                {
                    command.Parameters[index + 1 + i].Value = command.Parameters[i].Value;
                }
            }
            else if (overwritePrimaryKey)
            {
                var parameters = new SQLiteParameter[command.Parameters.Count + 1];
                parameters[0] = new SQLiteParameter("oldPrimaryKey", key);

                for (var i = 0; i < command.Parameters.Count; i++)
                {
                    parameters[i + 1] = new SQLiteParameter("p" + index, command.Parameters[i].Value);
                    index++;
                }

                command.Parameters.AddRange(parameters);
            }
        }

        /// <summary>
        /// Turns values into the form SQLite stores. Null becomes DBNull, an enum becomes its name,
        /// and a float becomes a double through its text.
        /// </summary>
        private static object EnsureCorrectValue(object value, bool isAutoIncremented = false)
        {
            if (value == null || isAutoIncremented)
            {
                value = DBNull.Value;
            }
            else if (value is Enum)
            {
                // Enums are stored by name, which matches the nvarchar(50) column mapping.
                value = value.ToString();
            }
            else if (value is float)
            {
                // A float is converted to double through its shortest text form. For example, 0.1f
                // becomes 0.1 rather than 0.100000001490116. The same culture is used for
                // formatting and parsing, so the text round-trips.
                return double.Parse(((float)value).ToString(CultureInfo.CurrentUICulture.NumberFormat), CultureInfo.CurrentUICulture.NumberFormat);
            }

            return value;
        }

        /// <summary>
        /// Runs the cached DELETE once per key inside the caller's transaction. Errors from
        /// ExecuteNonQuery propagate to the caller, which rolls back.
        /// </summary>
        private void DoDelete<T>(string tableName, DbTransaction sqLiteTransaction, params T[] primaryKeys)
        {
            lock (DatabaseAccessLock)
            {
                using (var command = (SQLiteCommand)CreateCommand())
                {
                    var commandText = GetDeleteCommandText(tableName);
                    // Null text here comes only from a cache entry.
                    if (commandText == null)
                    {
                        return;
                    }

                    command.CommandText = commandText;
                    command.Transaction = (SQLiteTransaction)sqLiteTransaction;

                    foreach (var primaryKey in primaryKeys)
                    {
                        // One statement is reused per key, and only the @pk binding changes.
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@pk", primaryKey);
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        private string GetDeleteCommandText(string tableName)
        {
            string commandText;
            // The key depends on the table alone, so every delete from that table reuses one text.
            var lookupKey = tableName + "Delete";

            if (m_SqlCommandTextLookup.TryGetValue(lookupKey, out commandText))
            {
                return commandText;
            }

            var primaryKeyColumnInfo = GetPrimaryKeyColumnInfo(tableName);

            var builder = new StringBuilder("DELETE FROM [", 120);
            builder.Append(tableName);
            builder.Append("] WHERE [");
            builder.Append(primaryKeyColumnInfo.ColumnName);
            builder.Append("] = @pk;");

            commandText = builder.ToString();
            m_SqlCommandTextLookup.Add(lookupKey, commandText);

            return commandText;
        }

        /// <summary>
        /// Checks the arguments, then runs Select while holding DatabaseAccessLock.
        /// </summary>
        private T SelectWithLock<T>(
            Func<IDataReader, T> callback,
            string tableName,
            WhereExpression whereExpression = null,
            string[] columns = null,
            int top = 0,
            IEnumerable<SortColumn> sortColumns = null)
        {
            Assert.IsNotNull(callback, "The value cannot be null");
            Assert.IsNotNullOrEmpty(tableName, "The value cannot be null or an empty string");

            lock (DatabaseAccessLock)
            {
                return Select(callback, tableName, whereExpression, columns, top, sortColumns);
            }
        }

        /// <summary>
        /// Builds the SELECT, binds the where parameters and passes the open reader to callback. If
        /// the reader cannot be opened, ExecuteReader throws StorageReaderException.
        /// </summary>
        private T Select<T>(
            Func<IDataReader, T> callback,
            string tableName,
            WhereExpression whereExpression = null,
            string[] columns = null,
            int top = 0,
            IEnumerable<SortColumn> sortColumns = null)
        {
            Assert.IsNotNull(callback, "The value cannot be null");
            Assert.IsNotNullOrEmpty(tableName, "The value cannot be null or an empty string");

            OpenDatabaseConnection();

            using (var command = (SQLiteCommand)CreateCommand())
            {
                command.CommandText = GetSelectString(tableName, columns, whereExpression, top, sortColumns);
                // The statement is prepared before the WHERE parameters are added. Binding happens
                // at execution.
                command.Prepare();

                if (whereExpression != null)
                {
                    WhereExpressionSerializer.SetParameters(whereExpression, command.Parameters.AddWithValue);
                }

                // The reader is disposed when the callback returns, so the callback must not keep
                // the reader.
                using (var reader = ExecuteReader(command))
                {
                    return callback(reader);
                }
            }
        }

        /// <summary>
        /// Builds a SELECT for one table. Columns Time and Value, no filter, a descending sort on
        /// Time and a top of 5 give SELECT [Time], [Value] FROM [Log] ORDER BY [Time] DESC LIMIT 5.
        /// </summary>
        private static string GetSelectString(string tableName, string[] columns, WhereExpression whereExpression, int top, IEnumerable<SortColumn> sortColumns = null)
        {
            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentException("Null or empty string", "tableName");
            }

            VerifyTableName(tableName);

            if (top < 0)
            {
                throw new ArgumentOutOfRangeException("top", "Negative top value.");
            }

            var builder = new StringBuilder("SELECT ");

            if (columns == null)
            {
                builder.Append("*");
            }
            else
            {
                // Null or empty names would produce "[]", so they are rejected. A "]" would break
                // the bracket quoting.
                if (columns.Contains(null) || columns.Contains(string.Empty))
                {
                    throw new ArgumentException("Empty column name.", "columns");
                }

                if (columns.Any(column => column.Contains("]")))
                {
                    throw new ArgumentException("']' is not allowed in column names.", "columns");
                }

                builder.Append("[").Append(string.Join("], [", columns)).Append("]");
            }

            builder.Append(" FROM [").Append(tableName).Append("]");

            if (whereExpression != null)
            {
                // The serializer writes placeholders only. The values are bound separately through
                // SetParameters on the command.
                builder.Append(WhereExpressionSerializer.ToParameterizedWhereString(whereExpression));
            }

            if (sortColumns != null)
            {
                if (sortColumns.Any(sortColumn => sortColumn.ColumnName.Contains("]")))
                {
                    throw new ArgumentException("']' is not allowed in sort column names.", "sortColumns");
                }

                builder.Append(" ORDER BY");

                var isFirst = true;
                foreach (var sortColumn in sortColumns)
                {
                    if (isFirst)
                    {
                        isFirst = false;
                    }
                    else
                    {
                        builder.Append(",");
                    }

                    builder.Append(" [").Append(sortColumn.ColumnName).Append("]");

                    // Ascending order needs no keyword, since it is SQLite's default.
                    if (sortColumn.Direction == ListSortDirection.Descending)
                    {
                        builder.Append(" DESC");
                    }
                }
            }

            // A top of 0 means no limit.
            if (top > 0)
            {
                builder.Append(" LIMIT ").Append(top);
            }

            return builder.ToString();
        }

        private static void VerifyTableName(string tableName)
        {
            VerifyIdentifier(tableName, "tableName");
        }

        private static void VerifyColumnName(string columnName)
        {
            VerifyIdentifier(columnName, "columnName");
        }

        /// <summary>
        /// Only "]" is rejected, since it would close the bracket quoting. A null identifier
        /// passes.
        /// </summary>
        private static void VerifyIdentifier(string identifier, string identifierName)
        {
            if (identifier != null && identifier.Contains("]"))
            {
                throw new ArgumentException(
                    string.Format(CultureInfo.InvariantCulture, "']' is not allowed in {0}.", identifierName),
                    identifierName);
            }
        }

        /// <summary>
        /// Returns true when the table has at least one row. A SQLite error, such as one for a
        /// missing table, is logged and gives a null result, so false.
        /// </summary>
        private bool Any(string tableName)
        {
            VerifyTableName(tableName);

            lock (DatabaseAccessLock)
            {
                OpenDatabaseConnection();

                using (var command = (SQLiteCommand)CreateCommand())
                {
                    command.CommandText = string.Format(CultureInfo.InvariantCulture, "SELECT 1 FROM [{0}] LIMIT 1", tableName);

                    // SELECT 1 on an empty table returns null, so Any gives false. Any row yields
                    // 1.
                    var result = (long?)ExecuteScalar(command);
                    return result == 1;
                }
            }
        }

        /// <summary>
        /// Counts rows, optionally filtered. The table is not checked first, so a missing table
        /// makes ExecuteScalar log the error and return null, and the count is 0.
        /// </summary>
        private long Count(string tableName, WhereExpression whereExpression = null)
        {
            VerifyTableName(tableName);

            lock (DatabaseAccessLock)
            {
                long count = 0;

                OpenDatabaseConnection();

                using (var command = (SQLiteCommand)CreateCommand())
                {
                    var builder = new StringBuilder("SELECT COUNT(*) FROM [", 120);
                    builder.Append(tableName);
                    builder.Append("]");

                    if (whereExpression != null)
                    {
                        builder.Append(WhereExpressionSerializer.ToParameterizedWhereString(whereExpression));
                        WhereExpressionSerializer.SetParameters(whereExpression, command.Parameters.AddWithValue);
                    }

                    command.CommandText = builder.ToString();

                    var result = ExecuteScalar(command);
                    // COUNT(*) always returns a row, so null appears here only when ExecuteScalar
                    // swallowed an error. In that case the count is 0.
                    if (result != null)
                    {
                        count = Convert.ToInt64(result, CultureInfo.InvariantCulture);
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// Reads MIN or MAX of one column as T. An empty table, or a column holding only nulls,
        /// makes SQLite return NULL, which arrives as DBNull and gives default(T).
        /// </summary>
        private T GetMinMaxValue<T>(string tableName, string columnName, bool isMax, WhereExpression whereExpression = null)
        {
            VerifyTableName(tableName);
            VerifyColumnName(columnName);

            lock (DatabaseAccessLock)
            {
                var result = default(T);
                object value = null;

                try
                {
                    // The command is created before the connection is ensured open, because it is
                    // built directly from Connection.
                    using (var command = (SQLiteCommand)Connection.CreateCommand())
                    {
                        var builder = new StringBuilder("SELECT ");
                        builder.Append(isMax ? "MAX([" : "MIN([");
                        builder.Append(columnName);
                        builder.Append("]) FROM [");
                        builder.Append(tableName);
                        builder.Append("]");

                        if (whereExpression != null)
                        {
                            builder.Append(WhereExpressionSerializer.ToParameterizedWhereString(whereExpression));
                            WhereExpressionSerializer.SetParameters(whereExpression, command.Parameters.AddWithValue);
                        }

                        command.CommandText = builder.ToString();

                        OpenDatabaseConnection();

                        value = command.ExecuteScalar();
                        // A direct cast fails when SQLite's storage type differs from T. The catch
                        // below converts int or long values, and dates stored as text in datetime
                        // columns.
                        result = value != DBNull.Value ? (T)value : default(T);
                    }
                }
                catch (InvalidCastException)
                {
                    // When the value arrives as a boxed Int32, for example 42, and long is
                    // requested, the direct cast fails and the value is converted here to 42L.
                    if ((value is int || value is long) && (typeof(T) == typeof(long) || typeof(T) == typeof(long?)))
                    {
                        result = (T)(object)Convert.ToInt64(value, CultureInfo.InvariantCulture);
                    }
                    else if (value is long && typeof(T) == typeof(int))
                    {
                        // A long read as int is narrowed with Convert.ToInt32, which throws
                        // OverflowException for values outside the int range.
                        result = (T)(object)Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    }
                    else if (value is string && (typeof(T) == typeof(DateTime) || typeof(T) == typeof(DateTime?)))
                    {
                        // Text is converted to DateTime only when the column is declared datetime.
                        // Otherwise result stays default(T).
                        var columnInfo = GetColumnInfos(tableName).FirstOrDefault(ci => ci.ColumnName.Equals(columnName));
                        if (columnInfo != null && columnInfo.SqlColumnTypeName.Equals("datetime"))
                        {
                            result = (T)(object)Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (SQLiteException)
                {
                    // SQLite errors give default(T) instead of throwing.
                    result = default(T);
                }

                return result;
            }
        }

        private IEnumerable<string> GetTableNames()
        {
            return Query<IEnumerable<string>>(CreateHelper.Create<string>, InformationSchema);
        }

        private static DbDataAdapter CreateDataAdapter(string selectCommandText, DbConnection dbConnection)
        {
            return new SQLiteDataAdapter(selectCommandText, dbConnection as SQLiteConnection);
        }

        /// <summary>
        /// The adapter starts with empty select text, so the caller sets its commands. The
        /// connection is opened first, so the adapter receives an open connection.
        /// </summary>
        private DbDataAdapter CreateDataAdapter()
        {
            OpenDatabaseConnection();
            return CreateDataAdapter(string.Empty, Connection);
        }

        /// <summary>
        /// Deletes all rows of the table. A SQLite error is logged together with the command text
        /// and is not thrown.
        /// </summary>
        private void ClearTable(string tableName)
        {
            VerifyTableName(tableName);

            lock (DatabaseAccessLock)
            {
                OpenDatabaseConnection();

                using (var command = CreateCommand())
                {
                    try
                    {
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, DeleteFrom, tableName);
                        command.ExecuteNonQuery();
                        OutOfDiskSpace = false;
                    }
                    catch (SQLiteException exception)
                    {
                        HandleSqlErrors(exception, command);
                    }
                }

                CheckDatabaseSizeIfTimeout();
            }
        }

        /// <summary>
        /// For an INTEGER PRIMARY KEY declared without AUTOINCREMENT, SQLite gives a new row one
        /// more than the largest rowid, and 1 in an empty table. Keys therefore start over after
        /// this clear.
        /// </summary>
        private void ClearTableAndResetConnection(string tableName)
        {
            VerifyTableName(tableName);

            lock (DatabaseAccessLock)
            {
                OpenDatabaseConnection();
                // ClearTable takes DatabaseAccessLock again. A C# lock is reentrant for the thread
                // holding it, so this does not block.
                ClearTable(tableName);
                CloseConnection();

                Connection.ConnectionString = ConnectionString;
                Connection.Open();
                Connection.Close();

                OpenDatabaseConnection();
            }
        }

        #endregion Query

        #region Database

        /// <summary>
        /// Returns true only when the file did not exist and was created here.
        /// OpenDatabaseConnection uses that result to raise Created.
        /// </summary>
        private bool CreateDatabase()
        {
            lock (DatabaseAccessLock)
            {
                if (DatabaseExists())
                {
                    return false;
                }

                // CreateFile makes a zero-length file, which SQLite accepts as an empty database.
                SQLiteConnection.CreateFile(FilePath);
                // Verifying with databaseExists false makes OpenDatabase apply the page size while
                // the new file is still empty.
                VerifyDatabase(false);
                LogInfo("Database created.");
            }

            return true;
        }

        private void FireStorageCreated()
        {
            if (m_StorageCreated != null)
            {
                m_StorageCreated.Fire(this, EventArgs.Empty);
            }
        }

        private bool WalFileExists()
        {
            // ChangeExtension turns "x.db" into "x.db-wal", the WAL file SQLite writes next to the
            // database.
            var walFilePath = Path.ChangeExtension(FilePath, "db-wal");
            return File.Exists(walFilePath);
        }

        /// <summary>
        /// Deletes those of the files named in the shared constants that are present. An
        /// IOException is logged and the loop continues, while other exceptions propagate.
        /// </summary>
        private void DeleteAdditionalBinaryFiles()
        {
            foreach (var binaryFile in SQLiteDatabaseConstantsCF.AdditionalBinaryFiles)
            {
                if (File.Exists(binaryFile))
                {
                    try
                    {
                        File.Delete(binaryFile);
                    }
                    catch (IOException exception)
                    {
                        LogError("Failed to delete: " + exception.Message);
                    }
                }
            }
        }

        private static string ParameterizedName(string columnName)
        {
            // For example, "Tag Value" becomes "@TagValueP".
            return "@" + columnName.Replace(" ", string.Empty) + "P";
        }

        /// <summary>
        /// Maps a .NET type to the SQL type name written into CREATE TABLE and ALTER TABLE.
        /// Nullable forms are listed for DateTime alone, so int? falls through to the end. Unlisted
        /// types log an error and throw ArgumentOutOfRangeException.
        /// </summary>
        private string DataTypeMapping(Type type)
        {
            if (type == typeof(bool) || type == typeof(SqlBoolean))
            {
                return "bit";
            }

            if (type == typeof(byte) || type == typeof(SqlByte))
            {
                return "tinyint";
            }

            if (type == typeof(byte[]) || type == typeof(SqlBinary))
            {
                return "varbinary";
            }

            if (type == typeof(DateTime) || type == typeof(DateTime?) || type == typeof(SqlDateTime))
            {
                return "datetime";
            }

            if (type == typeof(decimal) || type == typeof(SqlDecimal))
            {
                return "numeric";
            }

            if (type == typeof(double) || type == typeof(SqlDouble))
            {
                return "float";
            }

            if (type == typeof(Guid) || type == typeof(SqlGuid))
            {
                return "uniqueidentifier";
            }

            if (type == typeof(short) || type == typeof(SqlInt16))
            {
                return "smallint";
            }

            // ushort maps to int, which holds its whole range.
            if (type == typeof(ushort))
            {
                return "int";
            }

            if (type == typeof(int) || type == typeof(SqlInt32))
            {
                return "int";
            }

            if (type == typeof(uint))
            {
                // uint maps to "uint32", which the lookup reads back as UInt32. ulong shares
                // bigint with long.
                return "uint32";
            }

            if (type == typeof(long) || type == typeof(SqlInt64))
            {
                return "bigint";
            }

            if (type == typeof(ulong))
            {
                return "bigint";
            }

            if (type == typeof(SqlMoney))
            {
                return "money";
            }

            if (type == typeof(float) || type == typeof(SqlSingle))
            {
                return "real";
            }

            if (type == typeof(string) || type == typeof(SqlString))
            {
                return "nvarchar(255)";
            }

            // Any enum is stored by name in a 50-character column.
            if (type.BaseType == typeof(Enum))
            {
                return "nvarchar(50)";
            }

            LogError("GetDBType do not handle this type yet: " + type.FullName);
            throw new ArgumentOutOfRangeException("type");
        }

        /// <summary>
        /// Reduces a declared type to its base name and looks it up. For example, "nvarchar(255)"
        /// becomes "NVARCHAR" and then DbType.String. Unknown names throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static DbType MapTypeToDbType(string sqliteTypeString)
        {
            var parenthesisIndex = sqliteTypeString.IndexOf('(');
            if (parenthesisIndex >= 0)
            {
                sqliteTypeString = sqliteTypeString.Remove(parenthesisIndex, sqliteTypeString.Length - parenthesisIndex);
            }

            sqliteTypeString = sqliteTypeString.ToUpper(CultureInfo.InvariantCulture);

            DbType dbType;
            if (!SQLiteTypeStringToDbType.TryGetValue(sqliteTypeString, out dbType))
            {
                throw new ArgumentOutOfRangeException("sqliteTypeString");
            }

            return dbType;
        }

        /// <summary>
        /// Maps a SQLite declared type, such as "nvarchar(255)", to a .NET type. The length in
        /// parentheses is ignored, and unknown names throw ArgumentOutOfRangeException.
        /// </summary>
        private static Type DataTypeMapping(string sqliteTypeString)
        {
            var dbType = MapTypeToDbType(sqliteTypeString);
            return ConvertDbTypeToType(dbType);
        }

        private static Type ConvertDbTypeToType(DbType dbType)
        {
            // This indexes by the numeric DbType value, so the array order must follow the DbType
            // enum order.
            return DbTypeToType[(int)dbType];
        }

        /// <summary>
        /// For item Log with an auto increment long key Id, a DateTime Time and a double Value,
        /// this yields CREATE TABLE [Log] ([Id]  INTEGER PRIMARY KEY, [Time] datetime, [Value]
        /// float). The second space before INTEGER comes from the suffix text.
        /// </summary>
        private string GetCreateTableCommandString(IStorableItem storableItem)
        {
            var builder = new StringBuilder("CREATE TABLE [");
            builder.Append(storableItem.TableName);
            builder.Append("] ([");

            var firstColumn = true;
            LoopProperties(storableItem, builder, ref firstColumn, false);

            builder.Append(")");

            return builder.ToString();
        }

        /// <summary>
        /// Flattens the item into column definitions. Plain properties become columns, and each
        /// child of a collection property adds one column named after the child's TableName.
        /// firstColumn is shared by reference, so a comma goes before every column except the
        /// first.
        /// </summary>
        private void LoopProperties(IStorableItem storableItem, StringBuilder sqlString, ref bool firstColumn, bool isCollectionMember)
        {
            var persistentPropertyInfos = GetPersistentPropertyInfos(storableItem.GetType());

            foreach (var persistentPropertyInfo in persistentPropertyInfos)
            {
                if (persistentPropertyInfo.IsCollection)
                {
                    var value = persistentPropertyInfo.PropertyInfo.GetValue(storableItem, null);
                    if (value != null)
                    {
                        var collection = value as IEnumerable;
                        if (collection == null)
                        {
                            throw new ArgumentException("Properties marked with StorageCollectionPersistAttribute should implement IEnumerable");
                        }

                        foreach (IStorableItem childItem in collection)
                        {
                            LoopProperties(childItem, sqlString, ref firstColumn, true);
                        }
                    }
                }
                else
                {
                    AddCreateTable(storableItem, sqlString, ref firstColumn, persistentPropertyInfo, isCollectionMember);
                }
            }
        }

        private void AddCreateTable(IStorableItem storableItem, StringBuilder sqlString, ref bool firstColumn, PersistentPropertyInfo persistentPropertyInfo, bool isCollectionMember)
        {
            string columnDefinition;
            var hasColumnName = false;
            var isPrimaryKeyColumn = false;
            var columnString = new StringBuilder();
            var propertyInfo = persistentPropertyInfo.PropertyInfo;

            // The first column's opening bracket comes from the "([" already in the builder, so
            // only later columns add ", [".
            if (!firstColumn)
            {
                columnString.Append(", [");
            }
            else
            {
                firstColumn = false;
            }

            // A child of a collection property becomes one column in the parent table, named after
            // the child's TableName rather than after the property.
            var columnName = isCollectionMember ? storableItem.TableName : propertyInfo.Name;
            if (!string.IsNullOrEmpty(columnName))
            {
                VerifyColumnName(columnName);
                columnString.Append(columnName);
                hasColumnName = true;
            }

            columnString.Append("] ");

            // A property typed object takes its SQL type from its current value. A null value
            // therefore cannot be mapped, and table creation fails with StorageException.
            if (propertyInfo.PropertyType == typeof(object))
            {
                var value = propertyInfo.GetValue(storableItem, null);
                if (value == null)
                {
                    throw new StorageException("Not possible to get data type for column " + columnName + ". Table could not be created.");
                }

                columnDefinition = DataTypeMapping(value.GetType());
            }
            else
            {
                columnDefinition = DataTypeMapping(propertyInfo.PropertyType);
            }

            var postColumnDefinition = new StringBuilder();

            if (persistentPropertyInfo.IsPrimaryKey)
            {
                // There are three outcomes. An auto increment Guid gives "uniqueidentifier
                // ROWGUIDCOL NOT NULL PRIMARY KEY". Another auto increment key gives " INTEGER
                // PRIMARY KEY" with no type. A plain key, for example an int, gives "int NOT NULL
                // PRIMARY KEY".
                if (persistentPropertyInfo.IsAutoIncremented)
                {
                    // A GUID key cannot be a rowid alias, so it keeps its uniqueidentifier type
                    // with a ROWGUIDCOL suffix. It then falls through and also gets NOT NULL
                    // PRIMARY KEY.
                    if (columnDefinition.Equals("uniqueidentifier"))
                    {
                        postColumnDefinition.Append(" ROWGUIDCOL");
                    }
                    else
                    {
                        isPrimaryKeyColumn = true;
                        // When the type part is dropped, "INTEGER PRIMARY KEY" makes the column
                        // the 64-bit rowid alias. This gives auto-numbering and is why
                        // CompareTypes expects long for it.
                        postColumnDefinition.Append(" INTEGER PRIMARY KEY");
                    }
                }

                if (!isPrimaryKeyColumn)
                {
                    postColumnDefinition.Append(" NOT NULL PRIMARY KEY");
                }
            }

            if (!isPrimaryKeyColumn && !string.IsNullOrEmpty(columnDefinition))
            {
                columnString.Append(columnDefinition);
            }

            if (!string.IsNullOrEmpty(postColumnDefinition.ToString()))
            {
                columnString.Append(postColumnDefinition);
            }

            // A column without a name is left out of the statement.
            if (hasColumnName)
            {
                sqlString.Append(columnString);
            }
        }

        /// <summary>
        /// Chooses the columns an upsert writes. For a table of 3 columns and 3 bound values, all
        /// columns are used in table order. Otherwise the item's flattened properties are kept, in
        /// property order, where a column of the same name exists, with names compared
        /// case-sensitively.
        /// </summary>
        private IEnumerable<ColumnInfo> GetRequiredColumnInfos(IStorableItem storableItem, int noOfColumnsRequired)
        {
            IEnumerable<ColumnInfo> allColumns = GetColumnInfos(storableItem.TableName).ToList();
            // The column list is copied once so the lookups below do not requery.
            if (allColumns.Count() == noOfColumnsRequired)
            {
                return allColumns;
            }

            var persistentPropertyInfos = new List<PersistentPropertyInfo>();
            GetAllProperties(storableItem, ref persistentPropertyInfos);

            return persistentPropertyInfos
                .Where(persistentPropertyInfo => allColumns.Any(col => col.ColumnName.Equals(persistentPropertyInfo.PropertyInfo.Name, StringComparison.Ordinal)))
                .Select(persistentPropertyInfo => allColumns.FirstOrDefault(col => col.ColumnName.Equals(persistentPropertyInfo.PropertyInfo.Name, StringComparison.Ordinal)));
        }

        /// <summary>
        /// Collects plain properties depth first. An item's own plain properties come in order, and
        /// a collection's children are inserted where the collection property stands.
        /// </summary>
        private void GetAllProperties(IStorableItem storableItem, ref List<PersistentPropertyInfo> allPersistentPropertyInfos)
        {
            var persistentPropertyInfos = GetPersistentPropertyInfos(storableItem.GetType());

            foreach (var persistentPropertyInfo in persistentPropertyInfos)
            {
                if (persistentPropertyInfo.IsCollection)
                {
                    var value = persistentPropertyInfo.PropertyInfo.GetValue(storableItem, null);
                    if (value != null)
                    {
                        var collection = value as IEnumerable;
                        if (collection == null)
                        {
                            throw new ArgumentException("Properties marked with StorageCollectionPersistAttribute should implement IEnumerable");
                        }

                        foreach (IStorableItem childItem in collection)
                        {
                            GetAllProperties(childItem, ref allPersistentPropertyInfos);
                        }
                    }
                }
                else
                {
                    allPersistentPropertyInfos.Add(persistentPropertyInfo);
                }
            }
        }

        private IEnumerable<ColumnInfo> GetColumnInfos(string tableName)
        {
            if (!TableExists(tableName))
            {
                // An unknown table yields an empty collection.
                return new Collection<ColumnInfo>();
            }

            var tableInfo = GetTableInfo(tableName);
            return tableInfo.ColumnInfos;
        }

        /// <summary>
        /// Reads the key column from the cached layout. There is no TableExists check first, so the
        /// layout is loaded through GetTableInfo.
        /// </summary>
        private ColumnInfo GetPrimaryKeyColumnInfo(string tableName)
        {
            var tableInfo = GetTableInfo(tableName);
            return tableInfo.PrimaryKeyColumnInfo;
        }

        private TableInfo GetTableInfo(string tableName)
        {
            lock (DatabaseAccessLock)
            {
                // A null entry means the layout is not loaded yet. If UpdateTableInfoCache fails
                // and logs, the key may still be missing, and the indexer below throws
                // KeyNotFoundException.
                if (!m_TableCache.ContainsKey(tableName) || m_TableCache[tableName] == null)
                {
                    UpdateTableInfoCache(tableName);
                }

                return m_TableCache[tableName];
            }
        }

        /// <summary>
        /// Asks sqlite_master whether the table exists and records a null entry when it does,
        /// without reading its layout.
        /// </summary>
        private void UpdateTableExistsCache(string tableName)
        {
            VerifyTableName(tableName);

            lock (DatabaseAccessLock)
            {
                object result;

                using (var command = CreateCommand())
                {
                    // Quotes are doubled because the name sits inside a quoted SQL literal. Other
                    // statements rely on VerifyIdentifier, which rejects "]" in bracketed names.
                    command.CommandText = string.Format(CultureInfo.InvariantCulture, GetTable, tableName.Replace("'", "''"));

                    // The command is created and given its text before the connection is opened,
                    // which ADO.NET allows.
                    OpenDatabaseConnection();

                    result = ExecuteScalar((SQLiteCommand)command);
                }

                // A missing table leaves the cache untouched, so TableExists keeps returning false
                // for it and queries again on each call.
                if (result == null)
                {
                    return;
                }

                // Resetting an existing entry to null drops any loaded layout, so the next
                // GetTableInfo reads it again.
                if (m_TableCache.ContainsKey(tableName))
                {
                    m_TableCache[tableName] = null;
                }
                else
                {
                    m_TableCache.Add(tableName, null);
                }
            }
        }

        /// <summary>
        /// Reads the table's columns and indexes and stores the combined TableInfo. The indexer
        /// assignment adds the key when it is missing, so this also registers a table that was just
        /// created.
        /// </summary>
        private void UpdateTableInfoCache(string tableName)
        {
            try
            {
                var tableInfo = new TableInfo(ReadColumnInfosFromDatabase(tableName));
                var indices = ReadIndicesForTableFromDatabase(tableName);

                foreach (var index in indices)
                {
                    // Single throws if an index names a column that is not in the table, or a
                    // column that appears twice.
                    var columnInfo = tableInfo.ColumnInfos.Single(c => c.ColumnName == index.ColumnName);
                    // The index name and direction are copied onto the matching column, where
                    // GetTableData reads IndexDirection.
                    columnInfo.IndexName = index.IndexName;
                    columnInfo.IndexDirection = index.IndexDirection;
                }

                m_TableCache[tableName] = tableInfo;
            }
            catch (StorageReaderException exception)
            {
                // Only reader failures are swallowed. In that case the cache entry stays as it
                // was, either null or missing.
                Log.Error("Failed updating table info cache.", exception);
            }
        }

        private IEnumerable<ColumnInfo> ReadColumnInfosFromDatabase(string tableName)
        {
            var query = string.Format(CultureInfo.InvariantCulture, "PRAGMA table_info('{0}')", tableName.Replace("'", "''"));
            return Query<IEnumerable<ColumnInfo>>(CreateColumnInfos, query);
        }

        private IEnumerable<Index> ReadIndicesForTableFromDatabase(string tableName)
        {
            var query = string.Format(CultureInfo.InvariantCulture, GetIndexInfo, tableName.Replace("'", "''"));
            return Query<IEnumerable<Index>>(CreateIndicesFromReader, query);
        }

        private static IEnumerable<ColumnInfo> CreateColumnInfos(IDataReader dataReader)
        {
            var columnInfos = new List<ColumnInfo>();

            while (dataReader.Read())
            {
                var columnName = dataReader.GetString(1);
                var sqlColumnTypeName = dataReader.GetString(2);
                var notNull = dataReader.GetBoolean(3);
                var isPrimaryKey = dataReader.GetBoolean(5);
                // Only an INTEGER primary key counts as auto increment, because in SQLite it is
                // the rowid alias. Tables created here declare such a key as "INTEGER PRIMARY KEY"
                // with no other type name.
                var isAutoIncrement = isPrimaryKey && (sqlColumnTypeName == "INTEGER" || sqlColumnTypeName == "ROWGUIDCOL");

                // ColumnType is mapped from the declared type, so a declared type missing from
                // SQLiteTypeStringToDbType throws ArgumentOutOfRangeException here.
                var columnInfo = new ColumnInfo
                {
                    ColumnName = columnName,
                    ColumnType = DataTypeMapping(sqlColumnTypeName),
                    SqlColumnTypeName = sqlColumnTypeName,
                    NotNull = notNull,
                    IsPrimaryKey = isPrimaryKey,
                    IsAutoIncrement = isAutoIncrement
                };

                columnInfos.Add(columnInfo);
            }

            return columnInfos;
        }

        /// <summary>
        /// Parses the stored CREATE INDEX text into Index entries. Rows with a null table name or
        /// null SQL are skipped.
        /// </summary>
        private static IEnumerable<Index> CreateIndicesFromReader(IDataReader dataReader)
        {
            var indices = new List<Index>();

            while (dataReader.Read())
            {
                var tableName = dataReader[0] as string;
                var sql = dataReader[1] as string;

                if (tableName != null && sql != null)
                {
                    // CREATE INDEX [IndexName] ON [TableName]([ColumnName] Direction)
                    var indexNameStart = sql.IndexOf("[", 0, StringComparison.OrdinalIgnoreCase) + 1;
                    var indexNameEnd = sql.IndexOf("]", 0, StringComparison.OrdinalIgnoreCase);
                    var indexName = sql.Substring(indexNameStart, indexNameEnd - indexNameStart);

                    var columnStart = sql.IndexOf("([", 0, StringComparison.OrdinalIgnoreCase) + 2;
                    var columnPart = sql.Substring(columnStart);
                    var columnEnd = columnPart.IndexOf("]", 0, StringComparison.OrdinalIgnoreCase);
                    var columnName = columnPart.Substring(0, columnEnd);

                    // This takes the four characters before the closing parenthesis. For example,
                    // "...] Desc)" gives "Desc" and "...] Asc)" gives " Asc", which is trimmed. It
                    // depends on the direction being the last word, directly before ")".
                    var direction = columnPart.Substring(columnPart.Length - 5, 4);
                    var indexDirection = (IndexDirection)Enum.Parse(typeof(IndexDirection), direction.TrimStart(), true);

                    indices.Add(new Index(tableName, columnName, indexDirection, indexName));
                }
            }

            return indices;
        }

        /// <summary>
        /// The original error is logged first, then the rollback is tried. A rollback failure is
        /// also logged and is not thrown.
        /// </summary>
        private void HandleTransactionException(DbTransaction transaction, Exception ex)
        {
            HandleSqlErrors(ex);

            try
            {
                transaction.Rollback();
            }
            catch (SQLiteException exception)
            {
                HandleSqlErrors(exception);
            }
        }

        /// <summary>
        /// Logs the error. When a command is given, its text goes in front, for example
        /// "CommandText: DELETE FROM [Log] " followed by the message.
        /// </summary>
        private void HandleSqlErrors(Exception ex, DbCommand command = null)
        {
            var message = command != null
                              ? string.Format(CultureInfo.InvariantCulture, "CommandText: {0} {1}", command.CommandText, ex.Message)
                              : ex.Message;

            var sqliteException = ex as SQLiteException;
            // SQLITE_FULL sets OutOfDiskSpace. Successful writes elsewhere reset it to false.
            if (sqliteException != null && sqliteException.ResultCode == SQLiteErrorCode.Full)
            {
                OutOfDiskSpace = true;
            }

            LogError(message);
        }

        /// <summary>
        /// SQLite errors are logged and swallowed, and false is returned. Callers inside a
        /// transaction still commit after a failed statement.
        /// </summary>
        private bool ExecuteNonQuery(DbCommand command)
        {
            try
            {
                command.ExecuteNonQuery();
                OutOfDiskSpace = false;
                return true;
            }
            catch (SQLiteException exception)
            {
                HandleSqlErrors(exception, command);
            }

            return false;
        }

        /// <summary>
        /// Unlike the other execute helpers, this one logs a failure and then throws it as
        /// StorageReaderException, which UpdateTableInfoCache catches.
        /// </summary>
        private SQLiteDataReader ExecuteReader(SQLiteCommand command)
        {
            try
            {
                return command.ExecuteReader(CommandBehavior.SingleResult);
            }
            catch (SQLiteException exception)
            {
                HandleSqlErrors(exception, command);
                throw new StorageReaderException("Execute reader failed with error code " + exception.ErrorCode, exception);
            }
        }

        /// <summary>
        /// On a SQLite error this returns null. Convert.ToInt32 and ToInt64 then give 0 for it.
        /// </summary>
        private object ExecuteScalar(SQLiteCommand command)
        {
            try
            {
                return command.ExecuteScalar();
            }
            catch (SQLiteException exception)
            {
                HandleSqlErrors(exception, command);
            }

            return null;
        }

        /// <summary>
        /// On a SQLite error, the failure is logged and null is returned instead of a command.
        /// </summary>
        private DbCommand CreateCommand()
        {
            try
            {
                return Connection.CreateCommand();
            }
            catch (SQLiteException exception)
            {
                HandleSqlErrors(exception);
            }

            return null;
        }

        /// <inheritdoc />
        protected override void OpenDatabaseConnection()
        {
            // Opens the connection when it is not open, with up to three attempts. This first
            // check runs without the lock, and the state is checked again inside the lock before
            // any open.
            if (Connection.State == ConnectionState.Open)
            {
                return;
            }

            var storageCreated = false;
            var retry = false;
            var attempts = 0;

            do
            {
                try
                {
                    retry = false;
                    attempts++;

                    lock (DatabaseAccessLock)
                    {
                        if (Connection.State != ConnectionState.Open)
                        {
                            // CreateDatabase creates an empty file and runs the verification,
                            // which opens the file and closes it again. OpenDatabase then reopens
                            // it for use.
                            storageCreated = CreateDatabase();
                            OpenDatabase(true);
                            m_IsWal = IsWal();
                        }
                    }
                }
                catch (SQLiteException exception)
                {
                    retry = true;
                    HandleSqlErrors(exception);
                }
            }
            while (retry && attempts < 3);

            if (Connection.State != ConnectionState.Open)
            {
                // After the retries the state is checked again, so a failure to open surfaces as a
                // StorageException rather than a null connection later.
                ThrowStorageException("Failed to open database.");
            }

            // Created is raised after the lock is released, and only once the connection is open.
            if (storageCreated)
            {
                FireStorageCreated();
            }
        }

        private void OpenDatabase(bool databaseExists)
        {
            lock (DatabaseAccessLock)
            {
                if (Connection.State == ConnectionState.Open)
                {
                    return;
                }

                Connection.ConnectionString = ConnectionString;
                Connection.Open();

                if (!databaseExists)
                {
                    // 4096 is used when no page size was configured. The page size only takes
                    // effect while the database is still empty, which is why it is set only for a
                    // new file.
                    var pageSize = PageSize != 0 ? PageSize : 4096;
                    SetPageSize(pageSize);
                    LogInfo(string.Format(CultureInfo.InvariantCulture, "Creating database with page size {0} bytes.", GetPageSize()));
                }

                // The temp directory is only created and cleared on Windows CE. On other platforms
                // these calls return immediately.
                CreateTempStoreDirectory();
                // SQLite applies a new auto_vacuum mode to a database that already has tables only
                // after a full VACUUM, so on an older file the mode read back may stay as it was.
                SetIncrementalVacuum();
                // SetSynchronous and SetJournalMode read their setting back and throw
                // StorageException when SQLite keeps another value.
                SetSynchronous(SynchronousMode.Full);
                SetJournalMode(JournalMode.Wal);

                // The limit is derived from the free disk space reported by the base class.
                var journalSizeLimit = SQLiteDatabaseConstantsCF.JournalSizeLimitForTarget(GetFreeDiskSpace());
                SetJournalSizeLimit(journalSizeLimit);
                // Checkpointing is tied to the journal limit in pages. For example, a limit of
                // 4194304 bytes with 4096-byte pages gives a checkpoint every 1024 pages.
                SetWalAutoCheckpoint((int)(journalSizeLimit / GetPageSize()));

                ClearTempStoreDirectory();
            }
        }

        private void CreateTempStoreDirectory()
        {
            if (Environment.OSVersion.Platform != PlatformID.WinCE)
            {
                return;
            }

            var tempStoreDirectory = TempStoreDirectory;
            if (!Directory.Exists(tempStoreDirectory))
            {
                try
                {
                    Directory.CreateDirectory(tempStoreDirectory);
                }
                catch (IOException)
                {
                    LogError("Failed to create Temp Store Directory");
                }
            }

            var pragma = string.Format(CultureInfo.InvariantCulture, TempStorage, tempStoreDirectory.Replace("'", "''"));
            ExecuteScalar(pragma);
        }

        /// <summary>
        /// Deletes the files and subdirectories left in the temp directory. An IOException is
        /// logged as information and ends the clearing.
        /// </summary>
        private void ClearTempStoreDirectory()
        {
            if (Environment.OSVersion.Platform != PlatformID.WinCE)
            {
                return;
            }

            try
            {
                var directoryInfo = new DirectoryInfo(TempStoreDirectory);

                foreach (var file in directoryInfo.GetFiles())
                {
                    file.Delete();
                }

                foreach (var directory in directoryInfo.GetDirectories())
                {
                    directory.Delete(true);
                }
            }
            catch (IOException exception)
            {
                LogInfo(exception.Message);
            }
        }

        private void DeleteTempStoreDirectory()
        {
            if (Environment.OSVersion.Platform != PlatformID.WinCE)
            {
                return;
            }

            try
            {
                var tempStoreDirectory = TempStoreDirectory;
                if (Directory.Exists(tempStoreDirectory))
                {
                    Directory.Delete(tempStoreDirectory, true);
                }
            }
            catch (IOException exception)
            {
                LogInfo(exception.Message);
            }
        }

        /// <summary>
        /// For Name Log and RootDirectory Storage, Path.Combine gives Storage\SQLiteTempStore_Log
        /// on Windows.
        /// </summary>
        private string TempStoreDirectory
        {
            get
            {
                var directoryName = "SQLiteTempStore_" + Name;
                return Path.Combine(RootDirectory, directoryName);
            }
        }

        /// <inheritdoc />
        protected override VerificationResult VerifyDatabase()
        {
            // Checks an existing file. When no file exists, it returns Ok without creating
            // anything.
            if (DatabaseExists())
            {
                return VerifyDatabase(true);
            }

            return VerificationResult.Ok;
        }

        /// <summary>
        /// Opens the file, runs the integrity check and closes it again, retrying with growing
        /// waits while the database is locked.
        /// </summary>
        private VerificationResult VerifyDatabase(bool databaseExists)
        {
            lock (DatabaseAccessLock)
            {
                var result = VerificationResult.Failed;
                var attempt = 0;

                do
                {
                    try
                    {
                        result = VerificationResult.Failed;

                        // IntegrityCheck calls OpenDatabaseConnection, which returns at once
                        // because the connection is already open by then.
                        OpenDatabase(databaseExists);

                        if (IntegrityCheck())
                        {
                            result = VerificationResult.Ok;
                        }
                    }
                    catch (SQLiteException exception)
                    {
                        if (IsLockingException(exception))
                        {
                            result = VerificationResult.Locked;
                        }

                        HandleSqlErrors(exception);
                    }
                    catch (StorageException exception)
                    {
                        // A StorageException wrapping a StorageLockingException, as thrown through
                        // ThrowLockingInnerException, also counts as locked.
                        if (exception.InnerException is StorageLockingException)
                        {
                            result = VerificationResult.Locked;
                        }

                        HandleSqlErrors(exception);
                    }
                    finally
                    {
                        // The connection is always closed here, so callers reopen it through
                        // OpenDatabaseConnection when they need it.
                        if (Connection.State != ConnectionState.Closed)
                        {
                            Connection.Close();
                        }
                    }

                    if (result == VerificationResult.Locked)
                    {
                        attempt++;
                        LogError("Integrity check locking error");
                        // The back-off grows by 2 s per attempt (2, 4, 6 and 8 s). At most four
                        // retries follow the first try, and only a locking result leads to a
                        // retry.
                        Thread.Sleep(attempt * 2000);
                    }
                }
                while (result == VerificationResult.Locked && attempt <= 3);

                if (result != VerificationResult.Ok)
                {
                    LogError("Integrity check failed.");
                }

                return result;
            }
        }

        /// <summary>
        /// Suffix SQLite adds to the file name for its journal: -wal in WAL mode and -journal
        /// otherwise.
        /// </summary>
        private string JournalPostFix
        {
            get
            {
                return m_IsWal ? "-wal" : "-journal";
            }
        }

        /// <summary>
        /// For file x.db in WAL mode, this reads the size of x.db-wal. A missing journal gives 0.
        /// </summary>
        private long JournalFileSize
        {
            get
            {
                var journalFilePath = string.Format(CultureInfo.InvariantCulture, "{0}{1}", FilePath, JournalPostFix);

                if (FileHelper.Exists(journalFilePath))
                {
                    return FileHelper.GetFileSize(journalFilePath);
                }

                return 0;
            }
        }

        /// <summary>
        /// Sets the journal size limit in bytes and reads it back. A different value throws
        /// StorageException naming the requested size.
        /// </summary>
        private void SetJournalSizeLimit(long size)
        {
            ExecuteScalar("PRAGMA journal_size_limit = " + size);

            // Verify
            var result = ExecuteScalar("PRAGMA journal_size_limit");

            if (Convert.ToInt64(result, CultureInfo.InvariantCulture) != size)
            {
                ThrowStorageException(string.Format(CultureInfo.InvariantCulture, "SetJournalSizeLimit {0} failed.", size));
            }
        }

        /// <summary>
        /// Stays 0 until set through IStorage.PageSize. While it is 0, OpenDatabase uses 4096 for a
        /// new file.
        /// </summary>
        private int PageSize { get; set; }

        private int GetPageSize()
        {
            var result = ExecuteScalar("PRAGMA page_size");
            return Convert.ToInt32(result, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// On a file that already has pages, SQLite keeps its page size unless the file is
        /// vacuumed. A request for 8192 then reads back 4096 and throws "SetPageSize 8192 failed.
        /// It is still 4096.", prefixed with the storage name.
        /// </summary>
        private void SetPageSize(int pageSize)
        {
            ExecuteScalar("PRAGMA page_size = " + pageSize);

            var currentPageSize = GetPageSize();
            if (currentPageSize != pageSize)
            {
                ThrowStorageException(string.Format(CultureInfo.InvariantCulture, "SetPageSize {0} failed. It is still {1}.", pageSize, currentPageSize));
            }
        }

        /// <summary>
        /// Switches to exclusive locking and takes the lock at once. A SQLite failure is rethrown
        /// as a StorageException with a StorageLockingException inside, which VerifyDatabase counts
        /// as locked.
        /// </summary>
        private void SetExclusiveLockingMode()
        {
            try
            {
                SetLockingMode(LockingMode.Exclusive);

                // The exclusive lock is taken at the first write
                lock (DatabaseAccessLock)
                {
                    // An empty write transaction forces SQLite to take the exclusive lock right
                    // away instead of at the first real write.
                    using (var transaction = Connection.BeginTransaction())
                    {
                        transaction.Commit();
                    }
                }
            }
            catch (SQLiteException exception)
            {
                string message;

                if (IsLockingException(exception))
                {
                    message = "SQLiteDatabaseManager needs an exclusive lock, please close all other clients.";
                }
                else
                {
                    message = string.Format(CultureInfo.InvariantCulture, "Setting exclusive locking mode failed: {0}", exception.Message);
                }

                ThrowLockingInnerException(message);
            }
        }

        private static bool IsLockingException(SQLiteException ex)
        {
            // Locking is detected from the message text, so this depends on SQLite's English error
            // messages.
            return ex.Message.Contains("database is locked") || ex.Message.Contains("locking protocol");
        }

        /// <summary>
        /// Returns true when the check passes, either on the first run or after a REINDEX. A SQLite
        /// error during the check is logged and gives false.
        /// </summary>
        private bool IntegrityCheck()
        {
            lock (DatabaseAccessLock)
            {
                LogInfo("Integrity check started.");

                OpenDatabaseConnection();

                try
                {
                    if (DoIntegrityCheck())
                    {
                        return true;
                    }

                    LogInfo("Integrity check failed, running reindex.");
                    // A failed check is retried once after REINDEX, because damaged indexes can be
                    // rebuilt from the table data.
                    Reindex();

                    return DoIntegrityCheck();
                }
                catch (SQLiteException exception)
                {
                    LogError("Integrity check: " + exception.Message);
                }
            }

            return false;
        }

        private bool DoIntegrityCheck()
        {
            // Windows CE runs the cheaper quick_check. Other platforms run the full
            // integrity_check.
            var pragma = IsWinCE ? "PRAGMA quick_check" : "PRAGMA integrity_check";

            var result = ExecuteScalar(pragma);
            var value = Convert.ToString(result, CultureInfo.InvariantCulture);

            if (string.Compare("ok", value, StringComparison.OrdinalIgnoreCase) == 0)
            {
                LogInfo("Integrity check finished without errors.");
                return true;
            }

            LogError(pragma + " returned " + value);
            return false;
        }

        private static bool IsWinCE
        {
            get { return Environment.OSVersion.Platform == PlatformID.WinCE; }
        }

        /// <summary>
        /// REINDEX without arguments rebuilds every index in the database.
        /// </summary>
        private void Reindex()
        {
            ExecuteScalar("reindex");
        }

        #endregion Database

        /// <inheritdoc />
        protected override bool SupportsCleanup
        {
            get
            {
                return true;
            }
        }

        /// <inheritdoc />
        protected override void Cleanup()
        {
            // Runs an incremental vacuum on an existing file and logs the bytes recovered. With
            // 10485760 bytes before and 9437184 after, it logs 1048576.
            if (!DatabaseExists())
            {
                return;
            }

            lock (DatabaseAccessLock)
            {
                LogInfo("Cleanup started.");
                var initialSize = GetTotalStorageSize();
                // The connection is reopened so that no open statement or cached state holds pages
                // during the vacuum.
                CloseConnection();
                OpenDatabaseConnection();
                IncrementalVacuum();
                LogInfo(string.Format(CultureInfo.InvariantCulture, "Cleanup recovered {0} bytes.", initialSize - GetTotalStorageSize()));
            }
        }

        /// <summary>
        /// Returns without a vacuum when the free list is empty. The command runs directly, so a
        /// SQLite error is thrown to the caller.
        /// </summary>
        private void IncrementalVacuum()
        {
            lock (DatabaseAccessLock)
            {
                OpenDatabaseConnection();

                var freelistCount = ExecuteScalar(FreelistCount);
                var free = Convert.ToInt32(freelistCount, CultureInfo.InvariantCulture);
                if (free == 0)
                {
                    return;
                }

                using (var command = Connection.CreateCommand())
                {
                    command.CommandText = IncrementalVacuumString;

                    // incremental_vacuum frees pages one step at a time as the result is read. The
                    // reader is drained so the vacuum runs to completion.
                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                        }
                        while (reader.Read());
                    }
                }
            }
        }

        private bool SetIncrementalVacuum()
        {
            ExecuteScalar("PRAGMA auto_vacuum = INCREMENTAL");
            var scalar = ExecuteScalar("PRAGMA auto_vacuum");
            var value = Convert.ToInt32(scalar, CultureInfo.InvariantCulture);

            // 2 is the value we set for "INCREMENTAL"
            return value == 2;
        }

        private void SetLockingMode(LockingMode lockingMode)
        {
            var lockingModeString = GetLockingModeString(lockingMode);

            var result = ExecuteScalar("PRAGMA locking_mode = " + lockingModeString);
            var mode = Convert.ToString(result, CultureInfo.InvariantCulture);

            if (string.Compare(
                lockingModeString, mode, StringComparison.OrdinalIgnoreCase) != 0)
            {
                ThrowLockingInnerException(string.Format(CultureInfo.InvariantCulture, "SetLockingMode '{0}' failed.", lockingMode));
            }
        }

        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity",
            Justification = "Reviewed. Suppression is OK here.")]
        private static string GetLockingModeString(LockingMode lockingMode)
        {
            switch (lockingMode)
            {
                case LockingMode.Normal:
                    return "NORMAL";
                case LockingMode.Exclusive:
                    return "EXCLUSIVE";
                default:
                    break;
            }

            return null;
        }

        private void SetJournalMode(JournalMode journalMode)
        {
            string journalModeString = GetJournalModeString(journalMode);

            var result = ExecuteScalar("PRAGMA journal_mode = " + journalModeString);
            string mode = Convert.ToString(result, CultureInfo.InvariantCulture);

            if (string.Compare(journalModeString, mode, StringComparison.OrdinalIgnoreCase) != 0)
            {
                ThrowStorageException(string.Format(CultureInfo.InvariantCulture, "SetJournalMode '{0}' failed.", journalModeString));
            }
        }

        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity",
            Justification = "Reviewed. Suppression is OK here.")]
        private static string GetJournalModeString(JournalMode journalMode)
        {
            switch (journalMode)
            {
                case JournalMode.Delete:
                    return "DELETE";
                case JournalMode.Persist:
                    return "PERSIST";
                case JournalMode.Memory:
                    return "MEMORY";
                case JournalMode.Wal:
                    return "WAL";
                default:
                    break;
            }

            return null;
        }

        /// <summary>
        /// Returns true when the current journal mode reads back as WAL, in any case.
        /// </summary>
        private bool IsWal()
        {
            var result = ExecuteScalar("PRAGMA journal_mode");
            string mode = Convert.ToString(result, CultureInfo.InvariantCulture);

            return string.Compare("WAL", mode, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// For example, 1024 pages is set and then read back. Any other value read back throws
        /// StorageException.
        /// </summary>
        private void SetWalAutoCheckpoint(int pages)
        {
            ExecuteScalar("PRAGMA wal_autocheckpoint = " + pages);

            // Verify
            var result = ExecuteScalar("PRAGMA wal_autocheckpoint");
            var walAutoCheckpoint = Convert.ToInt32(result, CultureInfo.InvariantCulture);

            if (walAutoCheckpoint != pages)
            {
                ThrowStorageException(string.Format(CultureInfo.InvariantCulture, "SetWalAutoCheckpoint '{0}' failed.", pages));
            }
        }

        /// <summary>
        /// Sets the sync level and reads it back as a number, which is mapped to a name through the
        /// same enum. A level other than 0, 1 or 2 maps to an empty string and throws.
        /// </summary>
        private void SetSynchronous(SynchronousMode synchronousMode)
        {
            var synchronousModeString = GetSynchronousModeString(synchronousMode);

            ExecuteScalar("PRAGMA synchronous = " + synchronousModeString);

            // Verify
            var scalar = ExecuteScalar("PRAGMA synchronous");
            string value;

            switch (Convert.ToInt32(scalar, CultureInfo.InvariantCulture))
            {
                case 0:
                    value = GetSynchronousModeString(SynchronousMode.Off);
                    break;

                case 1:
                    value = GetSynchronousModeString(SynchronousMode.Normal);
                    break;

                case 2:
                    value = GetSynchronousModeString(SynchronousMode.Full);
                    break;

                default:
                    value = string.Empty;
                    break;
            }

            if (string.Compare(
                synchronousModeString, value, StringComparison.OrdinalIgnoreCase) != 0)
            {
                ThrowStorageException(string.Format(CultureInfo.InvariantCulture, "SetSynchronous '{0}' failed.", synchronousModeString));
            }
        }

        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity",
            Justification = "Reviewed. Suppression is OK here.")]
        private static string GetSynchronousModeString(SynchronousMode synchronousMode)
        {
            switch (synchronousMode)
            {
                case SynchronousMode.Off:
                    return "OFF";
                case SynchronousMode.Normal:
                    return "NORMAL";
                case SynchronousMode.Full:
                    return "FULL";
                default:
                    break;
            }

            return null;
        }

        private void CloseDatabaseConnection()
        {
            if (Connection.State != ConnectionState.Closed)
            {
                // A transaction must not prevent the database connection from being closed
                Connection.Close();

                // Open connections affect value, so clear cache
                m_TableCache.Clear();
            }

            // The connection is always disposed and replaced, even when it was already closed, so
            // later opens start from a fresh object.
            Connection.Dispose();
            Connection = new SQLiteConnection();
        }

        /// <summary>
        /// Column names are compared case-sensitively through List.Contains, while table names
        /// match without case through the cache.
        /// </summary>
        private bool ColumnExists(string tableName, string columnName)
        {
            if (!TableExists(tableName))
            {
                return false;
            }

            VerifyColumnName(columnName);

            var columnNames = GetColumnNames(tableName);
            return columnNames.Contains(columnName);
        }

        /// <summary>
        /// Builds the exception shape that VerifyDatabase recognizes as a locking failure, a
        /// StorageException whose inner exception is a StorageLockingException.
        /// </summary>
        private void ThrowLockingInnerException(string message)
        {
            // The storage name is put in front of the message, for example "Name: message", so
            // logs show which database failed.
            string messageWithName = string.Format(CultureInfo.InvariantCulture, "{0}: {1}", Name, message);

            var storageLockingException = new StorageLockingException(messageWithName);
            throw new StorageException(messageWithName, storageLockingException);
        }

        private void ThrowStorageException(string message)
        {
            string messageWithName = string.Format(CultureInfo.InvariantCulture, "{0}: {1}", Name, message);

            throw new StorageException(messageWithName);
        }

        private bool DoesDatabaseHaveManyFreePages()
        {
            lock (DatabaseAccessLock)
            {
                OpenDatabaseConnection();

                // There exist free pages in the database if not all pages are used
                // This value is used in Shrink and reported as "AvailablePages / TotalPages"

                // All pages in the database
                var pageCount = ExecuteScalar(PageCount);
                var all = Convert.ToInt32(pageCount, CultureInfo.InvariantCulture);

                // Get number of free pages available for reuse, previously allocated but now unused.
                // This value is zero directly after a Vacuum.
                var freelistCount = ExecuteScalar(FreelistCount);
                var available = Convert.ToInt32(freelistCount, CultureInfo.InvariantCulture);

                // This is the ratio of free pages to all pages. For example, 150 free pages out of
                // 1000 gives 0.15, which is above 0.10 and counts as many free pages. A page count
                // of zero gives NaN or infinity.
                var fragmented = available / (float)all;

                return fragmented > FragmentedFactor;
            }
        }

        /// <summary>
        /// The next TableExists for this name queries sqlite_master again.
        /// </summary>
        private void RemoveTableFromCache(string tableName)
        {
            lock (DatabaseAccessLock)
            {
                m_TableCache.Remove(tableName);
            }
        }

        /// <summary>
        /// Only an existing key is reset. A table absent from the cache stays absent.
        /// </summary>
        private void InvalidateTableInfoCache(string tableName)
        {
            lock (DatabaseAccessLock)
            {
                if (m_TableCache.ContainsKey(tableName))
                {
                    m_TableCache[tableName] = null;
                }
            }
        }

        /// <summary>
        /// Loads the whole table into a DataTable and describes each column with its type, key
        /// flag, auto increment flag and index direction. Returns null when filling fails.
        /// </summary>
        private StorageDataTable GetTableData(string tableName)
        {
            lock (DatabaseAccessLock)
            {
                var columnTypes = new List<IStorageColumnType>();

                OpenDatabaseConnection();

                using (var command = Connection.CreateCommand())
                {
                    var dataTable = new DataTable { Locale = CultureInfo.InvariantCulture };

                    command.CommandText = string.Format(CultureInfo.InvariantCulture, SelectFrom, tableName);

                    if (FillTable(dataTable, (SQLiteCommand)command))
                    {
                        // Auto increment column information
                        // Primary key column information
                        var tableInfo = GetTableInfo(tableName);
                        var primaryKeyColumnInfo = tableInfo.PrimaryKeyColumnInfo;
                        // Stays empty when the table has no primary key, so no column is marked as
                        // key.
                        var primaryKeyColumnName = string.Empty;

                        if (primaryKeyColumnInfo != null)
                        {
                            primaryKeyColumnName = primaryKeyColumnInfo.ColumnName;
                            // The key and auto increment flag on the DataTable come from the
                            // cached layout.
                            dataTable.Columns[primaryKeyColumnName].AutoIncrement = primaryKeyColumnInfo.IsAutoIncrement;
                            dataTable.PrimaryKey = new[] { dataTable.Columns[primaryKeyColumnName] };
                        }

                        foreach (var columnInfo in tableInfo.ColumnInfos)
                        {
                            var columnName = columnInfo.ColumnName;

                            // A column in the table info that is missing from the filled DataTable
                            // makes Columns[...] return null, and reading its DataType throws.
                            var type = dataTable.Columns[columnName].DataType;
                            var indexDirection = columnInfo.IndexDirection;

                            // A column counts as the key only when its name equals the key
                            // column's name.
                            var isPrimaryKey = !string.IsNullOrEmpty(primaryKeyColumnName) && primaryKeyColumnName == columnName;
                            var isAutoIncrement = isPrimaryKey && dataTable.Columns[primaryKeyColumnName].AutoIncrement;

                            var storageColumnType = new StorageColumnType(columnName, type, isPrimaryKey, isAutoIncrement, indexDirection);
                            columnTypes.Add(storageColumnType);
                        }

                        dataTable.TableName = tableName;

                        var storageDataTable = new StorageDataTable { DataTable = dataTable, ColumnTypes = columnTypes };

                        return storageDataTable;
                    }

                    dataTable.Dispose();

                    return null;
                }
            }
        }

        /// <summary>
        /// Only InvalidOperationException is caught and turned into false. A SQLiteException from
        /// Fill propagates.
        /// </summary>
        private bool FillTable(DataTable dataTable, SQLiteCommand command)
        {
            try
            {
                using (var selectAdapter = new SQLiteDataAdapter(command))
                {
                    selectAdapter.Fill(dataTable);
                }

                return true;
            }
            catch (InvalidOperationException ioe)
            {
                LogError("Failed to fill table: " + ioe.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates the table from the DataTable and inserts its rows inside one transaction. A
        /// failing CREATE is only logged, so if a table of that name already exists, the rows still
        /// go into it.
        /// </summary>
        private void BulkInsertTableData(StorageDataTable storageDataTable)
        {
            lock (DatabaseAccessLock)
            {
                OpenDatabaseConnection();

                using (var transaction = Connection.BeginTransaction())
                {
                    try
                    {
                        CreateTableFromDataTable(storageDataTable);
                        BulkInsertFromTable(storageDataTable);

                        transaction.Commit();
                    }
                    catch (SQLiteException exception)
                    {
                        HandleTransactionException(transaction, exception);
                    }
                }
            }
        }

        /// <summary>
        /// Binds each row by column name onto the prepared parameters, in the order produced by
        /// SetBulkInsertParameters, and runs one INSERT per row. A SQLite error propagates to
        /// BulkInsertTableData, which rolls back.
        /// </summary>
        private void BulkInsertFromTable(StorageDataTable storageDataTable)
        {
            var query = CreateBulkInsertCommandText(storageDataTable.DataTable.TableName, storageDataTable.ColumnTypes);

            using (var command = Connection.CreateCommand())
            {
                command.CommandText = query;
                var columnNames = SetBulkInsertParameters(command, storageDataTable.ColumnTypes);

                foreach (DataRow row in storageDataTable.DataTable.Rows)
                {
                    for (var i = 0; i < columnNames.Length; i++)
                    {
                        command.Parameters[i].Value = row[columnNames[i]];
                    }

                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Adds one typed parameter for each column that is not auto increment and returns the
        /// names in the same order. BulkInsertFromTable uses these names to copy row values.
        /// </summary>
        private static string[] SetBulkInsertParameters(DbCommand command, IEnumerable<IStorageColumnType> columnTypes)
        {
            IList<string> columnNames = new List<string>();

            foreach (var columnType in columnTypes)
            {
                if (!columnType.IsAutoIncrement)
                {
                    // MapTypeToDbType receives a .NET type name such as "Int32" or "String" and
                    // upper-cases it. The lookup therefore succeeds only where a .NET name is also
                    // a SQLite type key, otherwise it throws.
                    var dbType = MapTypeToDbType(columnType.DataType.Name);

                    // For column Value this adds @Value, matching the placeholder that
                    // CreateBulkInsertCommandText writes.
                    command.Parameters.Add(new SQLiteParameter(ParamPrefix + columnType.Name, dbType));
                    columnNames.Add(columnType.Name);
                }
            }

            return columnNames.ToArray();
        }

        private static string CreateBulkInsertCommandText(string tableName, IEnumerable<IStorageColumnType> columnTypes)
        {
            var builder = new StringBuilder();

            builder.Append(string.Format(CultureInfo.InvariantCulture, InsertInto, tableName));
            builder.Append(" (");

            // Columns ([a], [b], [c])
            foreach (var columnType in columnTypes)
            {
                if (!columnType.IsAutoIncrement)
                {
                    builder.Append('[');
                    builder.Append(columnType.Name);
                    builder.Append("], ");
                }
            }

            // This removes the trailing ", " after the last column. If every column is auto
            // increment, it removes "(" and a space instead.
            builder.Remove(builder.Length - 2, 2);

            builder.Append(") VALUES (");

            // Values (@a, @b, @c)
            foreach (var columnType in columnTypes)
            {
                if (!columnType.IsAutoIncrement)
                {
                    builder.Append(ParamPrefix);
                    builder.Append(columnType.Name);
                    builder.Append(", ");
                }
            }

            builder.Remove(builder.Length - 2, 2);
            builder.Append(')');

            return builder.ToString();
        }

        /// <summary>
        /// Indexes come from the column types when they are given, otherwise from the DataTable's
        /// primary key. The layout is cached afterwards.
        /// </summary>
        private void CreateTableFromDataTable(StorageDataTable storageDataTable)
        {
            lock (DatabaseAccessLock)
            {
                OpenDatabaseConnection();

                using (var command = CreateCommand())
                {
                    command.CommandText = GetCreateCommandFromDataTable(storageDataTable);

                    ExecuteNonQuery(command);
                }

                IEnumerable<Index> indices = storageDataTable.ColumnTypes != null
                                                 ? GetIndicesFromColumnTypes(storageDataTable.DataTable.TableName, storageDataTable.ColumnTypes)
                                                 : GetIndicesFromDataTable(storageDataTable.DataTable);

                CreateIndices(indices);

                UpdateTableInfoCache(storageDataTable.DataTable.TableName);
            }
        }

        private static IEnumerable<Index> GetIndicesFromDataTable(DataTable dataTable)
        {
            var indices = new List<Index>();

            foreach (DataColumn column in dataTable.Columns)
            {
                if (ColumnIsPrimaryKey(column, dataTable.PrimaryKey))
                {
                    IndexDirection indexDirection;

                    // For a primary key in a DataTable, the sign of AutoIncrementStep picks the
                    // index direction. A step of 0 means no index.
                    if (column.AutoIncrementStep < 0)
                    {
                        indexDirection = IndexDirection.Desc;
                    }
                    else if (column.AutoIncrementStep > 0)
                    {
                        indexDirection = IndexDirection.Asc;
                    }
                    else
                    {
                        continue;
                    }

                    indices.Add(new Index(dataTable.TableName, column.ColumnName, indexDirection));
                }
            }

            return indices;
        }

        private static IEnumerable<Index> GetIndicesFromColumnTypes(string tableName, IEnumerable<IStorageColumnType> columnTypes)
        {
            var indices = new List<Index>();

            foreach (var columnType in columnTypes)
            {
                // Primary keys are skipped because they are already indexed by their PRIMARY KEY
                // constraint.
                if (!columnType.IsPrimaryKey && columnType.IndexDirection != IndexDirection.None)
                {
                    indices.Add(new Index(tableName, columnType.Name, columnType.IndexDirection));
                }
            }

            return indices;
        }

        // CreateCommand could have used, but would have to verify if that would work for CF as well.
        private string GetCreateCommandFromDataTable(StorageDataTable storageDataTable)
        {
            // Builds CREATE TABLE from the DataTable's columns. For a long auto increment key Id
            // and a double Value in table Log, it gives CREATE TABLE [Log] ([Id]  INTEGER PRIMARY
            // KEY, [Value] float).
            var tableName = storageDataTable.DataTable.TableName;

            var result = "CREATE TABLE [" + tableName + "] (";

            // ColumnTypes is be able to set DataType of column.
            // The column name match the name of storableItem property
            var storageColumnTypeByName = storageDataTable.ColumnTypes != null
                                              ? storageDataTable.ColumnTypes.ToDictionary(storageColumnType => storageColumnType.Name)
                                              : null;

            foreach (DataColumn column in storageDataTable.DataTable.Columns)
            {
                var isPrimaryKeyColumn = false;
                var postColumnDefinition = string.Empty;

                var isPrimaryKey = ColumnIsPrimaryKey(column, storageDataTable.DataTable.PrimaryKey);
                var isAutoIncrement = column.AutoIncrement;
                Type columnType;

                // When a column type is given, it overrides the DataTable's own column type and
                // primary-key flags.
                if (storageColumnTypeByName != null && storageColumnTypeByName.ContainsKey(column.ColumnName))
                {
                    IStorageColumnType storageColumnType = storageColumnTypeByName[column.ColumnName];
                    columnType = storageColumnType.DataType;

                    if (storageColumnType.IsPrimaryKey)
                    {
                        isPrimaryKey = true;
                        isAutoIncrement = storageColumnType.IsAutoIncrement;
                    }
                }
                else
                {
                    columnType = column.DataType;
                }

                // A column type without a mapping throws ArgumentOutOfRangeException here, after
                // DataTypeMapping logs it.
                var columnDefinition = DataTypeMapping(columnType);

                // Each column is written as its bracketed name followed by the type and key
                // suffixes, then ", ". The trailing separator is trimmed at the end.
                result += "[" + column.ColumnName + "] ";

                if (isPrimaryKey)
                {
                    if (isAutoIncrement)
                    {
                        if (columnDefinition.Equals("uniqueidentifier"))
                        {
                            postColumnDefinition += " ROWGUIDCOL";
                        }
                        else
                        {
                            isPrimaryKeyColumn = true;
                            postColumnDefinition += " INTEGER PRIMARY KEY";
                        }
                    }

                    if (!isPrimaryKeyColumn)
                    {
                        postColumnDefinition += " NOT NULL PRIMARY KEY";
                    }
                }

                if (!isPrimaryKeyColumn && !string.IsNullOrEmpty(columnDefinition))
                {
                    result += columnDefinition;
                }

                if (!string.IsNullOrEmpty(postColumnDefinition))
                {
                    result += postColumnDefinition;
                }

                result += ", ";
            }

            result = result.TrimEnd(',', ' ');
            result += ")";

            return result;
        }

        /// <summary>
        /// Matches by column name, so a DataTable without a primary key gives false for every
        /// column.
        /// </summary>
        private static bool ColumnIsPrimaryKey(DataColumn column, DataColumn[] primaryKeys)
        {
            return primaryKeys.Any(primaryKey => column.ColumnName == primaryKey.ColumnName);
        }

        #endregion Methods

        #region Type Mapping

        /// <summary>
        /// Indexed by DbType value. For example, "INTEGER" maps to DbType.Int64, value 12, which
        /// selects long, and "NVARCHAR" maps to DbType.String, value 16, which selects string.
        /// </summary>
        private static readonly Type[] DbTypeToType =
            {
                typeof(string),
                typeof(byte[]),
                typeof(byte),
                typeof(bool),
                typeof(decimal),
                typeof(DateTime),
                typeof(DateTime),
                typeof(decimal),
                typeof(double),
                typeof(Guid),
                typeof(short),
                typeof(int),
                typeof(long),
                typeof(object),
                typeof(sbyte),
                typeof(float),
                typeof(string),
                typeof(DateTime),
                typeof(ushort),
                typeof(uint),
                typeof(ulong),
                typeof(double),
                typeof(string),
                typeof(string),
                typeof(string),
                typeof(string)
            };

        /// <summary>
        /// Keys are upper case because MapTypeToDbType upper-cases the name first. The "uint32"
        /// written by DataTypeMapping therefore finds UINT32 and reads back as uint.
        /// </summary>
        private static readonly Dictionary<string, DbType> SQLiteTypeStringToDbType = new Dictionary<string, DbType>
            {
                { "BIGINT", DbType.Int64 },
                { "BIGUINT", DbType.UInt64 },
                { "BINARY", DbType.Binary },
                { "BIT", DbType.Boolean },
                { "BLOB", DbType.Binary },
                { "BOOL", DbType.Boolean },
                { "BOOLEAN", DbType.Boolean },
                { "CHAR", DbType.AnsiStringFixedLength },
                { "CLOB", DbType.String },
                { "COUNTER", DbType.Int64 },
                { "CURRENCY", DbType.Decimal },
                { "DATE", DbType.DateTime },
                { "DATETIME", DbType.DateTime },
                { "DECIMAL", DbType.Decimal },
                { "DOUBLE", DbType.Double },
                { "FLOAT", DbType.Double },
                { "GENERAL", DbType.Binary },
                { "GUID", DbType.Guid },
                { "IDENTITY", DbType.Int64 },
                { "IMAGE", DbType.Binary },
                { "INT", DbType.Int32 },
                { "INT8", DbType.SByte },
                { "INT16", DbType.Int16 },
                { "INT32", DbType.Int32 },
                { "INT64", DbType.Int64 },
                { "INTEGER", DbType.Int64 },
                { "INTEGER8", DbType.SByte },
                { "INTEGER16", DbType.Int16 },
                { "INTEGER32", DbType.Int32 },
                { "INTEGER64", DbType.Int64 },
                { "LOGICAL", DbType.Boolean },
                { "LONG", DbType.Int64 },
                { "LONGCHAR", DbType.String },
                { "LONGTEXT", DbType.String },
                { "LONGVARCHAR", DbType.String },
                { "MEMO", DbType.String },
                { "MONEY", DbType.Decimal },
                { "NCHAR", DbType.StringFixedLength },
                { "NOTE", DbType.String },
                { "NTEXT", DbType.String },
                { "NUMBER", DbType.Decimal },
                { "NUMERIC", DbType.Decimal },
                { "NVARCHAR", DbType.String },
                { "OLEOBJECT", DbType.Binary },
                { "RAW", DbType.Binary },
                { "REAL", DbType.Double },
                { "SINGLE", DbType.Single },
                { "SMALLDATE", DbType.DateTime },
                { "SMALLINT", DbType.Int16 },
                { "SMALLUINT", DbType.UInt16 },
                { "STRING", DbType.String },
                { "TEXT", DbType.String },
                { "TIME", DbType.DateTime },
                { "TIMESTAMP", DbType.DateTime },
                { "TINYINT", DbType.Byte },
                { "TINYSINT", DbType.SByte },
                { "UINT", DbType.UInt32 },
                { "UINT8", DbType.Byte },
                { "UINT16", DbType.UInt16 },
                { "UINT32", DbType.UInt32 },
                { "UINT64", DbType.UInt64 },
                { "ULONG", DbType.UInt64 },
                { "UNIQUEIDENTIFIER", DbType.Guid },
                { "UNSIGNEDINTEGER", DbType.UInt64 },
                { "UNSIGNEDINTEGER8", DbType.Byte },
                { "UNSIGNEDINTEGER16", DbType.UInt16 },
                { "UNSIGNEDINTEGER32", DbType.UInt32 },
                { "UNSIGNEDINTEGER64", DbType.UInt64 },
                { "VARBINARY", DbType.Binary },
                { "VARCHAR", DbType.AnsiString },
                { "VARCHAR2", DbType.AnsiString },
                { "YESNO", DbType.Boolean }
            };

        #endregion Type Mapping

        #region Nested Types

        /// <summary>
        /// Describes one single-column index. ColumnName is settable so
        /// RenameColumnAndChangeDataType can point an index at a renamed column.
        /// </summary>
        private class Index
        {
            public Index(string tableName, string columnName, IndexDirection indexDirection, string indexName = null)
            {
                TableName = tableName;
                ColumnName = columnName;
                IndexDirection = indexDirection;
                // The default name is "Idx_" + table + "_" + column. For example, table T and
                // column C give Idx_T_C.
                IndexName = indexName ?? string.Format(CultureInfo.InvariantCulture, "{0}{1}_{2}", IndexPrefix, TableName, ColumnName);
            }

            public string TableName { get; private set; }

            public string ColumnName { get; set; }

            public IndexDirection IndexDirection { get; private set; }

            public string IndexName { get; private set; }
        }

        private enum JournalMode
        {
            Delete = 0,
            Persist = 1,
            Memory = 2,
            Wal = 3
        }

        private enum LockingMode
        {
            Normal = 0,
            Exclusive = 1
        }

        private enum SynchronousMode
        {
            Off = 0,
            Normal = 1,
            Full = 2
        }

        #endregion Nested Types
    }
}
