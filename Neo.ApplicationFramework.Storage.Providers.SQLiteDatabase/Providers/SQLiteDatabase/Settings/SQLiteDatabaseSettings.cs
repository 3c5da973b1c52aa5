using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Neo.ApplicationFramework.Storage.Settings;

namespace Neo.ApplicationFramework.Storage.Providers.SQLiteDatabase.Settings
{
    /// <summary>
    /// The SQLite provider's settings, read by name from a project's storage provider settings:
    /// "BackupAtStartup", "MaxSize" (MB) and "CheckMaxSize", and the root directory of locally
    /// hosted settings. A setting that is not given keeps its default.
    /// </summary>
    public class SQLiteDatabaseSettings : ILocallyHostedStorageProviderSettings
    {
        public SQLiteDatabaseSettings()
        {
        }

        public SQLiteDatabaseSettings(IStorageProviderSettings settings)
        {
            var values = (settings.Settings ?? Enumerable.Empty<IStorageProviderSetting>()).ToDictionary(setting => setting.Name, setting => setting.Value);
            BackupAtStartup = Read(values, "BackupAtStartup", BackupAtStartup);
            MaxSize = Read(values, "MaxSize", MaxSize);
            CheckMaxSize = Read(values, "CheckMaxSize", CheckMaxSize);
            var locallyHosted = settings as ILocallyHostedStorageProviderSettings;
            if (locallyHosted != null)
            {
                RootDirectory = locallyHosted.RootDirectory;
            }
        }

        public bool BackupAtStartup { get; private set; }

        /// <summary>
        /// The maximum size of a storage in MB; 0 sets no limit.
        /// </summary>
        public int MaxSize { get; private set; }

        public bool CheckMaxSize { get; private set; }

        /// <summary>
        /// The folder of the storages; null gives the application's folder.
        /// </summary>
        public string RootDirectory { get; private set; }

        public IEnumerable<IStorageProviderSetting> Settings
        {
            get
            {
                return new[]
                {
                    new Setting("BackupAtStartup", BackupAtStartup),
                    new Setting("MaxSize", MaxSize),
                    new Setting("CheckMaxSize", CheckMaxSize)
                };
            }
        }

        private static T Read<T>(IDictionary<string, object> values, string name, T defaultValue)
        {
            object value;
            return values.TryGetValue(name, out value) && value != null
                ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
        }

        private sealed class Setting : IStorageProviderSetting
        {
            public Setting(string name, object value)
            {
                Name = name;
                Value = value;
            }

            public string Name { get; private set; }

            public object Value { get; private set; }
        }
    }
}
