// Stand-in for the panel runtime's project storage settings (Neo.ApplicationFramework.Tools.Storage):
// the storage provider a project names, with its settings and root directory.
using System.Collections.Generic;
using Neo.ApplicationFramework.Storage.Settings;

namespace Neo.ApplicationFramework.Tools.Storage
{
    public class ProjectStorageProviderSetting : IStorageProviderSetting
    {
        public ProjectStorageProviderSetting(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }

    public class LocallyHostedProjectStorageProviderSettings : ILocallyHostedStorageProviderSettings
    {
        public LocallyHostedProjectStorageProviderSettings(string providerName, IEnumerable<IStorageProviderSetting> settings, string rootDirectory)
        {
            ProviderName = providerName;
            Settings = settings;
            RootDirectory = rootDirectory;
        }

        /// <summary>
        /// The display name of the storage provider the project uses.
        /// </summary>
        public string ProviderName { get; private set; }

        public IEnumerable<IStorageProviderSetting> Settings { get; private set; }

        public string RootDirectory { get; private set; }
    }
}
