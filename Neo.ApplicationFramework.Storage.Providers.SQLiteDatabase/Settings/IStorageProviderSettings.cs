using System.Collections.Generic;

namespace Neo.ApplicationFramework.Storage.Settings
{
    /// <summary>
    /// One named value of a storage provider's settings, such as "MaxSize".
    /// </summary>
    public interface IStorageProviderSetting
    {
        string Name { get; }

        object Value { get; }
    }

    /// <summary>
    /// The settings a project gives its storage provider.
    /// </summary>
    public interface IStorageProviderSettings
    {
        IEnumerable<IStorageProviderSetting> Settings { get; }
    }

    /// <summary>
    /// Settings of a storage kept in files of this machine, under a root directory.
    /// </summary>
    public interface ILocallyHostedStorageProviderSettings : IStorageProviderSettings
    {
        string RootDirectory { get; }
    }
}
