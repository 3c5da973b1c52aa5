/*
 * Holds the result values, event data and exceptions that a storage reports. CommonDatabaseBase's
 * InternalBackup returns a BackupResult and raises Error with a StorageErrorEventArgs when the
 * result is not Ok. Its RestoreInternalBackup returns a RestoreBackupResult, and its Query wraps a
 * database error in a StorageReaderException.
 */
using System;

namespace Neo.ApplicationFramework.Storage.Common
{
    public enum VerificationResult
    {
        Ok,
        Failed,
        Locked
    }

    public enum BackupResult
    {
        /// <summary>
        /// LatestBackupResult holds this value from construction until the first internal backup
        /// runs.
        /// </summary>
        NotPerformed,
        Ok,
        /// <summary>
        /// Given when the database file is missing or the copy throws an I/O or access error.
        /// </summary>
        Failed,
        /// <summary>
        /// Given only when a check was asked for before the backup and did not return Ok.
        /// </summary>
        VerificationFailed
    }

    public enum RestoreBackupResult
    {
        Ok,
        /// <summary>
        /// Also given when the copy succeeded but the restored file does not verify as Ok.
        /// </summary>
        Failed,
        /// <summary>
        /// Returned before the connection is closed, so the database is left as it was.
        /// </summary>
        NoBackupExists
    }

    public class StorageErrorEventArgs : EventArgs
    {
        public StorageErrorEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    public class StorageErrorRestoredEventArgs : EventArgs
    {
        public StorageErrorRestoredEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    public class StorageException : Exception
    {
        public StorageException(string message)
            : base(message)
        {
        }

        public StorageException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The storage could not get the lock it needs on the database.
    /// </summary>
    public class StorageLockingException : Exception
    {
        public StorageLockingException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Reading from the storage failed.
    /// </summary>
    public class StorageReaderException : Exception
    {
        public StorageReaderException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public static class EventHandlerExtensions
    {
        /// <summary>
        /// Raises the event; a null handler is left alone.
        /// </summary>
        public static void Fire(this EventHandler handler, object sender, EventArgs e)
        {
            // An event with no subscribers is null; the null-conditional call skips it instead of
            // throwing.
            handler?.Invoke(sender, e);
        }
    }
}
