using System;
using Neo.ApplicationFramework.Storage.Query;

namespace Neo.ApplicationFramework.Storage.Common
{
    /// <summary>
    /// A storage (database) of a panel project: its life cycle, backup and restore, and the
    /// scheme and query parts that work on its tables.
    /// </summary>
    public interface IStorage : IDisposable
    {
        string Name { get; }

        /// <summary>
        /// The size of the storage in bytes, companion files included.
        /// </summary>
        long Size { get; }

        bool SupportsDisk { get; }

        ulong DiskSize { get; set; }

        /// <summary>
        /// Gives the free bytes on the disk that holds a path; when null, the drive is asked.
        /// </summary>
        Func<string, ulong> FreeDiskSpaceFunc { get; set; }

        bool SupportsSettingPageSize { get; }

        int PageSize { get; set; }

        int FlushInterval { get; }

        event EventHandler Created;

        void Delete();

        bool Exists();

        bool InternalBackupExists();

        void Open();

        void Close();

        void Backup(string destinationFilePath);

        VerificationResult Verify();

        bool BackupAtStartup { get; }

        BackupResult LatestBackupResult { get; }

        BackupResult InternalBackup(bool verifyBeforeBackup);

        RestoreBackupResult RestoreInternalBackup();

        bool SupportsRepair { get; }

        bool SupportsCleanup { get; }

        void Cleanup();

        bool RepairNeedsRootSpace { get; }

        bool Repair();

        bool SupportsUpgrade { get; }

        void Upgrade();

        event EventHandler<StorageErrorEventArgs> Error;

        event EventHandler<StorageErrorRestoredEventArgs> ErrorRestored;

        IStorageScheme Scheme { get; }

        IStorageQuery Query { get; }
    }
}
