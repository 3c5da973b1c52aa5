/*
 * Checks that every storage setting name in the generated Globals is one the SQLite settings know,
 * so wrapping the Globals settings in SQLiteDatabaseSettings reads their values (no backup at
 * startup, MaxSize 0). It also checks that the provider Program picks for those settings builds a
 * storage rooted in the application base directory.
 */
using System;
using System.Linq;
using Host;
using Neo.ApplicationFramework.Generated;
using Neo.ApplicationFramework.Storage.Common;
using Neo.ApplicationFramework.Storage.Providers.SQLiteDatabase.Settings;
using Xunit;

namespace Tests
{
    public class GeneratedProjectTests
    {
        [Fact]
        public void GlobalsStorageSettingsReachTheSqliteProviderByTheirNames()
        {
            var settings = new Globals().ProjectSettings.StorageProviderSettings;

            var known = new SQLiteDatabaseSettings().Settings.Select(setting => setting.Name);
            // Assert.Subset takes the superset first, so Globals may carry fewer names than SQLite
            // knows, but no unknown ones.
            Assert.Subset(known.ToHashSet(), settings.Settings.Select(setting => setting.Name).ToHashSet());
            var sqliteSettings = new SQLiteDatabaseSettings(settings);
            Assert.False(sqliteSettings.BackupAtStartup);
            Assert.Equal(0, sqliteSettings.MaxSize);

            using (var storage = (ILocallyHostedStorage)Program.CreateStorageProvider(settings).CreateStorage("Project15", settings))
            {
                Assert.False(((IStorage)storage).BackupAtStartup);
                Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, storage.RootDirectory);
            }
        }
    }
}
