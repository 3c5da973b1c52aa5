/*
 * Exercises the SQLite storage through TempStorage's three views: the life cycle (open, backup,
 * restore, verify, delete, error events), the scheme (tables, columns, indexes) and queries
 * (insert, select, aggregate, delete, update, replace). The legacy transfer interface and the
 * queued-operation worker are tested as well. Each test builds its own storage in a fresh folder
 * and disposes it, so tests share no files. Rows are compared as the pipe-joined strings from
 * TempStorage.ReadRows, and the Readings helper fixes every value, so expected rows follow from
 * the list of names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Core.Api.Platform;
using Neo.ApplicationFramework.Storage.Common;
using Neo.ApplicationFramework.Storage.Legacy;
using Neo.ApplicationFramework.Storage.Providers.SQLiteDatabase.Settings;
using Neo.ApplicationFramework.Storage.Query;
using Neo.ApplicationFramework.Tools.Storage;
using Xunit;

namespace Tests
{
    public class StorageTests
    {
        /// <summary>
        /// Item i gets Value i + 0.5 and Level Low for even i, High for odd. So ("a", "b") stores
        /// as "1|a|0.5|Low" and "2|b|1.5|High".
        /// </summary>
        private static Reading[] Readings(params string[] names) =>
            names.Select((name, i) => new Reading { Name = name, Value = i + 0.5, Level = i % 2 == 0 ? Level.Low : Level.High }).ToArray();

        [Fact]
        public void ProviderAnswersAndCreatesStorageFromGlobalsShapedSettings()
        {
            // These settings are shaped like the generated Globals ones. BackupAtStartup true must
            // reach Life.BackupAtStartup below.
            using (var temp = new TempStorage(new ProjectStorageProviderSetting("BackupAtStartup", true), new ProjectStorageProviderSetting("MaxSize", 0)))
            {
                IStorageProvider provider = temp.Provider;
                Assert.Equal("SQLite Database", provider.DisplayName);
                Assert.Equal("db", provider.FileExtension);
                Assert.Equal(new[] { "System.Data.SQLite.dll" }, provider.ReferencedAssemblies);
                Assert.True(provider.IsSupportedByTarget(TargetPlatform.Pc, TargetPlatformVersion.Default));
                Assert.True(provider.IsSupportedByTarget(TargetPlatform.WinCe, TargetPlatformVersion.Default));
                Assert.False(provider.IsSupportedByTarget(TargetPlatform.X2, TargetPlatformVersion.Default));
                // The two calls fix the result for a large free space (100 GiB gives 4 MiB) and a
                // small one (10 MiB gives 512 KiB).
                Assert.Equal(4L * 1024 * 1024, provider.AdditionalDatabaseFileMaxSize(100L * 1024 * 1024 * 1024));
                Assert.Equal(512L * 1024, provider.AdditionalDatabaseFileMaxSize(10L * 1024 * 1024));

                // Fresh provider settings default to no backup, MaxSize 0 and no root directory.
                // The root used below comes from the locally hosted settings TempStorage passes.
                var defaults = (SQLiteDatabaseSettings)provider.CreateStorageProviderSettings(TargetPlatform.Pc, TargetPlatformVersion.Default);
                Assert.False(defaults.BackupAtStartup);
                Assert.Equal(0, defaults.MaxSize);
                Assert.Null(defaults.RootDirectory);

                Assert.True(temp.Life.BackupAtStartup);
                Assert.Equal("Test", temp.Life.Name);
                Assert.Equal("Test.db", temp.Storage.FileName);
                Assert.Equal(temp.Directory, temp.Storage.RootDirectory);
            }
        }

        [Fact]
        public void LifeCycleCreatesBacksUpVerifiesRestoresAndDeletes()
        {
            using (var temp = new TempStorage())
            {
                var created = 0;
                temp.Life.Created += (sender, e) => created++;
                // Nothing exists until Open. Open creates Test.db and raises Created exactly once.
                Assert.False(temp.Life.Exists());
                Assert.Equal(BackupResult.NotPerformed, temp.Life.LatestBackupResult);

                temp.Life.Open();
                Assert.True(File.Exists(temp.FilePath));
                Assert.Equal(1, created);
                temp.Query.Insert(Readings("a", "b"));
                Assert.True(temp.Life.Size > 0);

                // The internal backup goes beside the database as Test.db-bak, and
                // LatestBackupResult records its outcome.
                Assert.Equal(BackupResult.Ok, temp.Life.InternalBackup(true));
                Assert.Equal(BackupResult.Ok, temp.Life.LatestBackupResult);
                Assert.True(temp.Life.InternalBackupExists());
                Assert.True(File.Exists(Path.ChangeExtension(temp.FilePath, "db-bak")));

                var copy = Path.Combine(temp.Directory, "copy.db");
                // This explicit copy is taken before "c" is added, so it holds only "a" and "b".
                temp.Life.Backup(copy);
                temp.Query.Insert(Readings("c"));
                Assert.Equal(3, temp.Rows("Readings").Count);

                // Restoring brings back the state at backup time: "c" is gone and the Ids are 1
                // and 2 again.
                Assert.Equal(RestoreBackupResult.Ok, temp.Life.RestoreInternalBackup());
                Assert.Equal(new[] { "1|a", "2|b" }, temp.Rows("Readings", columns: new[] { "Id", "Name" }, sort: new SortColumn("Id")));
                Assert.Equal(VerificationResult.Ok, temp.Life.Verify());
                temp.Life.Open();
                temp.Life.Cleanup();

                // Close comes before Delete so the file is released.
                temp.Life.Close();
                temp.Life.Delete();
                Assert.False(temp.Life.Exists());
                // After Delete, the only Test.db* files left must end in "-bak". The internal
                // backup and the explicit copy outlive the database.
                Assert.DoesNotContain(Directory.GetFiles(temp.Directory, "Test.db*"), path => !path.EndsWith("-bak"));
                Assert.True(File.Exists(copy));

                using (var other = new TempStorage())
                {
                    // The copy is dropped in as the other storage's Test.db before that storage
                    // opens anything, so it verifies and reads the copied rows as its own.
                    File.Copy(copy, other.FilePath);
                    Assert.Equal(VerificationResult.Ok, other.Life.Verify());
                    Assert.Equal(new[] { "a", "b" }, other.Rows("Readings", columns: new[] { "Name" }, sort: new SortColumn("Id")));
                }
            }
        }

        [Fact]
        public void RestoreWithoutBackupAndBackupOfMissingDatabaseFail()
        {
            using (var temp = new TempStorage())
            {
                // A fresh storage has neither a backup to restore nor a database to back up. The
                // failed backup is also kept as LatestBackupResult.
                Assert.Equal(RestoreBackupResult.NoBackupExists, temp.Life.RestoreInternalBackup());
                Assert.Equal(BackupResult.Failed, temp.Life.InternalBackup(false));
                Assert.Equal(BackupResult.Failed, temp.Life.LatestBackupResult);
            }
        }

        [Fact]
        public void FullDiskAndMaxSizeRaiseErrorAndTheNextGoodWriteRestoresIt()
        {
            using (var temp = new TempStorage())
            {
                var events = new List<string>();
                temp.Life.Error += (sender, e) => events.Add("error");
                temp.Life.ErrorRestored += (sender, e) => events.Add("restored");
                temp.Life.Open();
                temp.Query.Insert(Readings("a"));
                // Capping max_page_count at the current page count leaves no room to grow, so the
                // next batch hits a full database.
                var pages = temp.Query.SelectQuery(reader => { reader.Read(); return reader.GetInt64(0); }, "PRAGMA page_count");
                temp.Query.SelectQuery(TempStorage.ReadRows, "PRAGMA max_page_count = " + pages);

                // 200 names of 200 characters cannot fit. Error is raised once, and none of the
                // batch is kept: only "a" remains.
                temp.Query.Insert(Readings(Enumerable.Range(0, 200).Select(i => new string('x', 200)).ToArray()));
                Assert.Equal(new[] { "error" }, events);
                Assert.Single(temp.Rows("Readings"));

                // Once space is back, the first good insert raises ErrorRestored, pairing with the
                // earlier Error.
                temp.Query.SelectQuery(TempStorage.ReadRows, "PRAGMA max_page_count = 100000");
                temp.Query.Insert(Readings("b"));
                Assert.Equal(new[] { "error", "restored" }, events);
            }

            // With CheckMaxSize on, MaxSize 1 is checked by the storage itself rather than by
            // SQLite.
            using (var temp = new TempStorage(new ProjectStorageProviderSetting("MaxSize", 1), new ProjectStorageProviderSetting("CheckMaxSize", true)))
            {
                var errors = 0;
                temp.Life.Error += (sender, e) => errors++;
                // A 1,500,000-byte blob pushes the file past a MaxSize of 1, so the following
                // insert raises exactly one Error.
                temp.Query.SelectQuery(TempStorage.ReadRows, "CREATE TABLE Big AS SELECT randomblob(1500000) AS Data");

                temp.Query.Insert(Readings("a"));
                Assert.Equal(1, errors);
            }
        }

        [Fact]
        public void SchemeCreatesChangesAndListsTables()
        {
            using (var temp = new TempStorage())
            {
                var scheme = temp.Scheme;
                // Columns follow the persisted properties in declaration order: Id, Name, Value,
                // Level.
                Assert.True(scheme.EnsureTable(new Reading()));
                Assert.True(scheme.EnsureTable(new Reading { TableName = "Other" }));
                // Names come back as Other before Readings, even though Readings was made first.
                Assert.Equal(new[] { "Other", "Readings" }, scheme.GetTableNames());
                Assert.Equal(new[] { "Id", "Name", "Value", "Level" }, scheme.GetColumnNames("Readings"));
                Assert.Equal("Id", scheme.GetPrimaryKeyColumnName("Readings"));
                Assert.True(scheme.HasMatchingTable(new Reading()));
                Assert.True(scheme.IsColumnDataType("Readings", "Value", typeof(double)));
                Assert.False(scheme.IsColumnDataType("Readings", "Value", typeof(string)));
                Assert.Equal(new[] { "Idx_Readings_Name" }, IndexNames(temp, "Readings"));

                // Renaming a table that doesn't exist returns false rather than throwing.
                Assert.True(scheme.RenameTable("Other", "Renamed"));
                Assert.False(scheme.RenameTable("Missing", "Another"));
                scheme.RemoveTable("Renamed");
                Assert.False(scheme.TableExists("Renamed"));
                Assert.Equal(new[] { "Readings" }, scheme.GetTableNames());

                // One extra column is enough to make the table stop matching the Reading type.
                scheme.AddColumn("Readings", "Extra", typeof(int), true);
                Assert.False(scheme.HasMatchingTable(new Reading()));
                Assert.True(scheme.IsColumnDataType("Readings", "Extra", typeof(int)));
            }
        }

        [Fact]
        public void ColumnChangesKeepDataAndIndexes()
        {
            using (var temp = new TempStorage())
            {
                temp.Scheme.EnsureTable(new Reading());
                temp.Query.Insert(Readings("a", "b"));
                temp.Scheme.AddColumn("Readings", "Note", typeof(string), false);

                // Renaming a column and then changing its type keeps the data: 0.5 reads back as
                // the text "0.5", and the Name index survives.
                temp.Scheme.RenameColumn("Readings", "Value", "Amount");
                temp.Scheme.ChangeColumnDataType("Readings", "Amount", typeof(string));
                Assert.True(temp.Scheme.IsColumnDataType("Readings", "Amount", typeof(string)));
                temp.Scheme.RemoveColumn("Readings", "Note");

                Assert.Equal(new[] { "Id", "Name", "Amount", "Level" }, temp.Scheme.GetColumnNames("Readings"));
                Assert.Equal(new[] { "1|a|0.5|Low", "2|b|1.5|High" }, temp.Rows("Readings"));
                Assert.Equal(new[] { "Idx_Readings_Name" }, IndexNames(temp, "Readings"));

                // Renaming an indexed column rewrites the index definition to the new name with
                // its Desc direction.
                temp.Scheme.RenameColumn("Readings", "Name", "Title");
                Assert.Contains("([Title] Desc)", temp.Query.SelectQuery(TempStorage.ReadRows, "SELECT sql FROM sqlite_master WHERE type = 'index'").Single());
            }
        }

        [Fact]
        public void EnsureTableAddsMissingColumnsOfAnExistingTable()
        {
            using (var temp = new TempStorage())
            {
                // This raw table lacks Value and Level, so it doesn't match Reading.
                temp.Query.SelectQuery(TempStorage.ReadRows, "CREATE TABLE [Readings] ([Id] INTEGER PRIMARY KEY, [Name] nvarchar(255))");
                Assert.False(temp.Scheme.HasMatchingTable(new Reading()));

                // EnsureTable returns true and appends the missing columns after the existing ones
                // instead of rebuilding the table.
                Assert.True(temp.Scheme.EnsureTable(new Reading()));

                Assert.Equal(new[] { "Id", "Name", "Value", "Level" }, temp.Scheme.GetColumnNames("Readings"));
                Assert.True(temp.Scheme.HasMatchingTable(new Reading()));
            }
        }

        /// <summary>
        /// SQLite's automatic indexes have NULL sql, so only indexes the storage defines are
        /// listed.
        /// </summary>
        private static IEnumerable<string> IndexNames(TempStorage temp, string table) =>
            temp.Query.SelectQuery(TempStorage.ReadRows, $"SELECT name FROM sqlite_master WHERE type = 'index' AND tbl_name = '{table}' AND sql IS NOT NULL");

        [Fact]
        public void QueryInsertsSelectsCountsAndAggregates()
        {
            using (var temp = new TempStorage())
            {
                var query = temp.Query;
                query.Insert(Readings("a", "b", "c", "d"));

                // With values 0.5, 1.5, 2.5 and 3.5, the top two by Id descending are rows 4 and
                // 3.
                Assert.Equal(new[] { "4|d|3.5|High", "3|c|2.5|Low" }, temp.Rows("Readings", top: 2, sort: new SortColumn("Id", ListSortDirection.Descending)));
                // An enum value in a where matches the stored level: b and d are the High rows.
                Assert.Equal(new[] { "b", "d" }, temp.Rows("Readings", new WhereExpression("Level", WhereOperator.Equal, Level.High), new[] { "Name" }));
                Assert.True(query.Any("Readings"));
                Assert.Equal(4, query.Count("Readings", null));
                // Only c (2.5) and d (3.5) exceed 2.0, so the count is 2. MaxValue with the filter
                // Name < "c" sees a and b, so the highest Id is 2.
                Assert.Equal(2, query.Count("Readings", new WhereExpression("Value", WhereOperator.GreaterThan, 2.0f)));
                Assert.Equal(3.5, query.MaxValue<double>("Readings", "Value", null));
                Assert.Equal(1L, query.MinValue<long>("Readings", "Id", null));
                Assert.Equal(2, query.MaxValue<int>("Readings", "Id", new WhereExpression("Name", WhereOperator.LessThan, "c")));
                Assert.Equal(new[] { "4" }, query.SelectQuery(TempStorage.ReadRows, "SELECT COUNT(*) FROM Readings"));
            }
        }

        [Fact]
        public void WhereParametersHandleNullsJunctionsAndQuotes()
        {
            using (var temp = new TempStorage())
            {
                temp.Query.Insert(Readings("a", null, "it's", "d"));

                // Equal to null matches the row with a NULL name (row 2), and NotEqual null counts
                // the other three.
                Assert.Equal(new[] { "2" }, temp.Rows("Readings", new WhereExpression("Name", WhereOperator.Equal, null), new[] { "Id" }));
                Assert.Equal(3, temp.Query.Count("Readings", new WhereExpression("Name", WhereOperator.NotEqual, null)));
                // The apostrophe in "it's" needs no escaping by the caller.
                Assert.Equal(new[] { "3" }, temp.Rows("Readings", new WhereExpression("Name", WhereOperator.Equal, "it's"), new[] { "Id" }));
                // (Low AND Name LIKE 'a%') matches row 1, and Id >= 4 matches row 4. Adding row 2
                // from the null query and sorting gives 1, 2, 4.
                Assert.Equal(new[] { "1", "2", "4" }, temp.Rows("Readings",
                    WhereExpression.Or(
                        WhereExpression.And(new WhereExpression("Level", WhereOperator.Equal, Level.Low), new WhereExpression("Name", WhereOperator.Like, "a%")),
                        new WhereExpression("Id", WhereOperator.GreaterThanOrEqual, 4)),
                    new[] { "Id" }).Concat(temp.Rows("Readings", new WhereExpression("Name", WhereOperator.Equal, null), new[] { "Id" })).OrderBy(id => id));
                // A "]" in a column name is refused with an ArgumentException.
                Assert.Throws<ArgumentException>(() => temp.Query.Count("Readings", new WhereExpression("Na]me", WhereOperator.Equal, 1)));
            }
        }

        [Fact]
        public void DeleteByItemsKeysAndWhereWithTopAndSort()
        {
            using (var temp = new TempStorage())
            {
                var items = Readings("a", "b", "c", "d", "e", "f");
                temp.Query.Insert(items);
                // The Ids are set to match the auto-increment order (1 to 6), because deleting by
                // item goes by PrimaryKey.
                foreach (var item in items)
                    item.Id = Array.IndexOf(items, item) + 1;

                // Deleting by item removes row 1, and deleting by keys removes rows 2 and 3. The
                // keys are longs to match the Id type.
                temp.Query.Delete(items[0]);
                temp.Query.Delete("Readings", 2L, 3L);
                Assert.Equal(new[] { "4", "5", "6" }, temp.Rows("Readings", columns: new[] { "Id" }, sort: new SortColumn("Id")));

                // Rows 4, 5 and 6 (values 3.5, 4.5, 5.5) all exceed 3.0, but top 1 sorted by Id
                // descending deletes only row 6.
                temp.Query.Delete("Readings", new WhereExpression("Value", WhereOperator.GreaterThan, 3.0), 1, new[] { new SortColumn("Id", ListSortDirection.Descending) });
                Assert.Equal(new[] { "4", "5" }, temp.Rows("Readings", columns: new[] { "Id" }, sort: new SortColumn("Id")));

                Assert.Equal(VerificationResult.Ok, temp.Life.Verify());
                // A top of 0 sets no limit, so every row matching the where is deleted. A negative
                // top is refused.
                temp.Query.Delete("Readings", new WhereExpression("Name", WhereOperator.Equal, "d"), 0, null);
                Assert.Equal(new[] { "5" }, temp.Rows("Readings", columns: new[] { "Id" }));
                Assert.Throws<ArgumentOutOfRangeException>(() => temp.Query.Delete("Readings", null, -1, null));
            }
        }

        [Fact]
        public void UpdateOverwritesOnlyWhenAskedAndReplaceMovesKeys()
        {
            using (var temp = new TempStorage())
            {
                temp.Query.Insert(new Setpoint { Key = "a", Value = 1 }, new Setpoint { Key = "b", Value = 2 });

                // With overwrite false, the existing key "a" keeps its value 1 while the new key
                // "c" is inserted.
                temp.Query.Update(new IStorableItem[] { new Setpoint { Key = "a", Value = 10 }, new Setpoint { Key = "c", Value = 3 } }, false);
                Assert.Equal(new[] { "a|1", "b|2", "c|3" }, temp.Rows("Setpoints", sort: new SortColumn("Key")));

                temp.Query.Update(new IStorableItem[] { new Setpoint { Key = "a", Value = 10 } }, true);
                Assert.Equal(new[] { "a|10", "b|2", "c|3" }, temp.Rows("Setpoints", sort: new SortColumn("Key")));

                // With OverwritePrimaryKey false, row "b" takes the new value 20 but keeps its
                // key, and "x" never appears.
                temp.Query.Replace(new IStorableOverwriteItem[] { new Overwrite(new Setpoint { Key = "x", Value = 20 }, "b", false) });
                Assert.Equal(new[] { "a|10", "b|20", "c|3" }, temp.Rows("Setpoints", sort: new SortColumn("Key")));

                // With true, row "c" becomes "z|30". Key "missing" matches nothing, so "n" is
                // inserted as a new row.
                temp.Query.Replace(new IStorableOverwriteItem[]
                {
                    new Overwrite(new Setpoint { Key = "z", Value = 30 }, "c", true),
                    new Overwrite(new Setpoint { Key = "n", Value = 40 }, "missing", true)
                });
                Assert.Equal(new[] { "a|10", "b|20", "n|40", "z|30" }, temp.Rows("Setpoints", sort: new SortColumn("Key")));

                temp.Query.Insert(Enumerable.Range(0, 1000).Select(i => new Setpoint { Key = "k" + i, Value = i }).ToArray());
                var watch = Stopwatch.StartNew();
                // 1000 key moves must finish within five seconds, after which no "k" key is left
                // and "k999" has become "m999".
                temp.Query.Replace(Enumerable.Range(0, 1000).Select(i => new Overwrite(new Setpoint { Key = "m" + i, Value = i }, "k" + i, true)).ToArray());
                Assert.InRange(watch.Elapsed.TotalSeconds, 0, 5);
                Assert.Equal(0, temp.Query.Count("Setpoints", new WhereExpression("Key", WhereOperator.Like, "k%")));
                Assert.Equal(new[] { "m999|999" }, temp.Rows("Setpoints", new WhereExpression("Value", WhereOperator.Equal, 999)));
            }
        }

        [Fact]
        public void ErrorPathsForMissingTablesAndBracketsInNames()
        {
            using (var temp = new TempStorage())
            {
                temp.Life.Open();
                // Selecting from a missing table throws, both through Select and through raw SQL.
                Assert.Throws<StorageReaderException>(() => temp.Rows("Missing"));
                Assert.Throws<StorageReaderException>(() => temp.Query.SelectQuery(TempStorage.ReadRows, "SELECT * FROM Missing"));
                // Counts, aggregates and column lookups on a missing table return empty results
                // instead. IsColumnDataType returns true, and the delete is silent.
                Assert.Equal(0, temp.Query.Count("Missing", null));
                Assert.Equal(0, temp.Query.MaxValue<int>("Missing", "Id", null));
                Assert.Empty(temp.Scheme.GetColumnNames("Missing"));
                Assert.True(temp.Scheme.IsColumnDataType("Missing", "Id", typeof(long)));
                temp.Query.Delete("Missing", 1);

                // A "]" is refused in table names, column names, sort columns and rename targets
                // alike.
                Assert.Throws<ArgumentException>(() => temp.Rows("Bad]Table"));
                Assert.Throws<ArgumentException>(() => temp.Rows("Readings", columns: new[] { "Bad]" }));
                Assert.Throws<ArgumentException>(() => temp.Rows("Readings", sort: new SortColumn("Bad]")));
                Assert.Throws<ArgumentException>(() => temp.Scheme.RenameTable("Readings", "Bad]"));
                Assert.Throws<ArgumentException>(() => temp.Query.Any("Bad]"));
            }
        }

        [Fact]
        public void LegacyTransfersTablesAndClearsThem()
        {
            using (var source = new TempStorage())
            using (var target = new TempStorage())
            {
                source.Query.Insert(Readings("a", "b"));
                var legacy = (IDatabaseManagerLegacy)source.Storage;
                // GetTableData returns the rows plus column descriptions, including auto-increment
                // and index direction.
                StorageDataTable data = legacy.GetTableData("Readings");
                Assert.Equal(2, data.DataTable.Rows.Count);
                Assert.Equal(new[] { "Id", "Name", "Value", "Level" }, data.ColumnTypes.Select(column => column.Name));
                Assert.True(data.ColumnTypes.First().IsAutoIncrement);
                Assert.Equal(IndexDirection.Desc, data.ColumnTypes.Single(column => column.Name == "Name").IndexDirection);

                var targetLegacy = (IDatabaseManagerLegacy)target.Storage;
                // Bulk insert into an empty storage recreates the table, its rows with their Ids,
                // and the descending Name index.
                targetLegacy.BulkInsertTableData(data);
                Assert.Equal(new[] { "1|a|0.5|Low", "2|b|1.5|High" }, target.Rows("Readings"));
                Assert.Equal(new[] { "Idx_Readings_Name" }, IndexNames(target, "Readings"));
                // The arguments follow Select's order: where, columns, top (0 sets no limit) and
                // sort (null sets no order).
                Assert.Equal(new[] { "b" }, targetLegacy.SelectWithoutDotNetLock(TempStorage.ReadRows, "Readings", new WhereExpression("Id", WhereOperator.Equal, 2), new[] { "Name" }, 0, null));

                // The adapter's select command can be pointed at any SQL and filled into a
                // DataTable.
                var adapter = (System.Data.Common.DbDataAdapter)targetLegacy.CreateDataAdapter();
                adapter.SelectCommand.CommandText = "SELECT Name FROM Readings";
                var table = new DataTable();
                adapter.Fill(table);
                Assert.Equal(2, table.Rows.Count);

                Assert.Equal(VerificationResult.Ok, target.Life.Verify());
                // ClearTable empties the table but keeps it. ClearTableAndResetPrimaryKey also
                // resets the auto-increment, so "d" gets Id 1 even though "c" was inserted after
                // the clear.
                targetLegacy.ClearTable("Readings");
                Assert.False(target.Query.Any("Readings"));
                target.Query.Insert(Readings("c"));
                targetLegacy.ClearTableAndResetPrimaryKey("Readings");
                target.Query.Insert(Readings("d"));
                Assert.Equal(new[] { "1|d" }, target.Rows("Readings", columns: new[] { "Id", "Name" }));
            }
        }

        [Fact]
        public void QueuedOperationsRunInOrderOnTheStoragesWorker()
        {
            using (var temp = new TempStorage())
            {
                var queue = (IEnqueuedStorageOperations)temp.Storage;
                var order = new List<string>();
                var started = new ManualResetEventSlim();
                var gate = new ManualResetEventSlim();
                var caller = Thread.CurrentThread;

                // The first operation signals started and then blocks on gate. This holds the
                // worker so the second operation stays queued.
                queue.EnqueueAsync(query => { started.Set(); gate.Wait(); query.Insert(Readings("a")); order.Add("first"); }, () => order.Add("first done"));
                queue.EnqueueAsync(query => { Assert.NotSame(caller, Thread.CurrentThread); query.Insert(Readings("b")); order.Add("second"); }, null);
                started.Wait();
                // Count includes only waiting operations, so the running one is not in the 1. The
                // count is read while the worker is held, and it is asserted only after gate.Set
                // so a failing assert cannot leave the worker blocked.
                var queued = queue.Count;
                gate.Set();
                Assert.Equal(1, queued);

                // EnqueueSync runs after everything queued before it and returns only once done,
                // so the first operation's completion callback and the second operation are in
                // order by then.
                queue.EnqueueSync(query => order.Add("count " + query.Count("Readings", null)));
                Assert.Equal(new[] { "first", "first done", "second", "count 2" }, order);
                Assert.Equal(0, queue.Count);
                // An exception thrown inside a synchronous operation is rethrown to the caller.
                Assert.Throws<InvalidOperationException>(() => queue.EnqueueSync(query => throw new InvalidOperationException()));
            }
        }
    }
}
