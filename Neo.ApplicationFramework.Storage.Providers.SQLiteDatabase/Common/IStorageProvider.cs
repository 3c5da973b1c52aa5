using Core.Api.Platform;
using Neo.ApplicationFramework.Storage.Settings;

namespace Neo.ApplicationFramework.Storage.Common
{
    /// <summary>
    /// A kind of storage that a project can choose, by its display name.
    /// </summary>
    public interface IStorageProvider
    {
        string DisplayName { get; }

        string FileExtension { get; }

        string[] ReferencedAssemblies { get; }

        /// <summary>
        /// The bytes that the storage's companion files may take beside the database on a disk of
        /// the given size.
        /// </summary>
        long AdditionalDatabaseFileMaxSize(long diskSize);

        bool IsSupportedByTarget(TargetPlatform platform, TargetPlatformVersion version);

        IStorageProviderSettings CreateStorageProviderSettings(TargetPlatform platform, TargetPlatformVersion version);

        IStorage CreateStorage(string storageName, IStorageProviderSettings settings);
    }

    public interface ISQLiteStorageProvider : IStorageProvider
    {
    }
}
