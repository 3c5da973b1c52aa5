using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Neo.ApplicationFramework.Storage.Common;

namespace Neo.ApplicationFramework.Storage.Providers.CommonDatabase
{
    /// <summary>
    /// The file side of a database storage: where its files are, their life cycle, backup and
    /// restore, the size policy, and plain queries on its connection. The derived class owns the
    /// connection and the SQL.
    /// </summary>
    public abstract class CommonDatabaseBase : IDisposable
    {
        /// <summary>
        /// The size of the files is checked at most this often.
        /// </summary>
        private static readonly TimeSpan SizeCheckInterval = TimeSpan.FromSeconds(10);

        private readonly object m_DatabaseAccessLock = new object();
        private DateTime m_LatestSizeCheck = DateTime.MinValue;
        private bool m_MaxSizeExceeded;
        private bool m_OutOfDiskSpace;
        private bool m_IsDisposed;

        /// <param name="name">The name of the database, without extension or path.</param>
        /// <param name="fileExtension">The extension of the database file, such as "db".</param>
        /// <param name="backupAtStartup">Whether the host backs the database up at startup.</param>
        /// <param name="maxSize">The maximum size of the storage in MB; 0 sets no limit.</param>
        /// <param name="checkMaxSize">Whether the maximum size is checked.</param>
        /// <param name="rootDirectory">
        /// The folder of the database; null or empty gives the application's folder. It is created
        /// when missing.
        /// </param>
        protected CommonDatabaseBase(string name, string fileExtension, bool backupAtStartup, int maxSize, bool checkMaxSize, string rootDirectory)
        {
            Name = name;
            RootDirectory = string.IsNullOrEmpty(rootDirectory) ? AppDomain.CurrentDomain.BaseDirectory : rootDirectory;
            Directory.CreateDirectory(RootDirectory);
            FileName = name + "." + fileExtension;
            FilePath = Path.Combine(RootDirectory, FileName);
            BackupAtStartup = backupAtStartup;
            MaxSize = maxSize;
            CheckMaxSize = checkMaxSize;
            LatestBackupResult = BackupResult.NotPerformed;
            AdditionalDatabaseFileExtensions = new string[0];
            ActionConsumer = new ActionConsumer();
        }

        #region Properties

        protected string Name { get; private set; }

        protected string RootDirectory { get; private set; }

        protected string FileName { get; private set; }

        protected string FilePath { get; private set; }

        protected string BakFileExtension { get; set; }

        /// <summary>
        /// The extensions of the files that belong to the database beside its own file.
        /// </summary>
        protected string[] AdditionalDatabaseFileExtensions { get; set; }

        protected DbConnection Connection { get; set; }

        protected object DatabaseAccessLock
        {
            get { return m_DatabaseAccessLock; }
        }

        protected bool BackupAtStartup { get; private set; }

        protected BackupResult LatestBackupResult { get; private set; }

        /// <summary>
        /// The maximum size of the storage in MB.
        /// </summary>
        protected int MaxSize { get; private set; }

        protected bool CheckMaxSize { get; private set; }

        protected long StorageSize
        {
            get { return GetTotalStorageSize(); }
        }

        protected ulong DiskSize { get; set; }

        protected Func<string, ulong> FreeDiskSpaceFunc { get; set; }

        /// <summary>
        /// Raises the Error event when the disk becomes full and ErrorRestored when a write
        /// succeeds again.
        /// </summary>
        protected bool OutOfDiskSpace
        {
            get
            {
                return m_OutOfDiskSpace;
            }

            set
            {
                if (m_OutOfDiskSpace == value)
                {
                    return;
                }

                m_OutOfDiskSpace = value;
                if (value)
                {
                    RaiseError("The disk is full.");
                }
                else
                {
                    RaiseErrorRestored("The disk has room again.");
                }
            }
        }

        protected ActionConsumer ActionConsumer { get; private set; }

        protected virtual bool SupportsCleanup
        {
            get { return false; }
        }

        private IEnumerable<string> DatabaseFilePaths
        {
            get
            {
                return new[] { FilePath }.Concat(AdditionalDatabaseFileExtensions.Select(extension => Path.ChangeExtension(FilePath, extension)));
            }
        }

        private string BakFilePath
        {
            get { return Path.ChangeExtension(FilePath, BakFileExtension); }
        }

        #endregion

        protected event EventHandler<StorageErrorEventArgs> ErrorEventHandler;

        protected event EventHandler<StorageErrorRestoredEventArgs> ErrorRestoredEventHandler;

        #region Connection hooks

        /// <summary>
        /// Opens the connection, creating the database when it is missing; returns at once when it
        /// is open.
        /// </summary>
        protected abstract void OpenDatabaseConnection();

        protected abstract void CloseConnection();

        /// <summary>
        /// Checks the database's integrity; the connection is closed afterwards.
        /// </summary>
        protected abstract VerificationResult VerifyDatabase();

        protected virtual void Cleanup()
        {
        }

        #endregion

        #region Files

        protected bool DatabaseExists()
        {
            return File.Exists(FilePath);
        }

        protected bool InternalDatabaseBackupExists()
        {
            return File.Exists(BakFilePath);
        }

        /// <summary>
        /// Closes the connection and deletes the database file and its companion files.
        /// </summary>
        protected void DeleteDatabase()
        {
            lock (DatabaseAccessLock)
            {
                CloseConnection();
                DeleteFiles(DatabaseFilePaths);
            }
        }

        /// <summary>
        /// Copies the database, with its journal written back, to the destination file.
        /// </summary>
        protected void CopyDatabase(string destinationFilePath)
        {
            lock (DatabaseAccessLock)
            {
                var wasOpen = IsOpen;
                CloseConnection();
                File.Copy(FilePath, destinationFilePath, true);
                Reopen(wasOpen);
            }
        }

        /// <summary>
        /// Copies the database to its internal backup file, after an integrity check when asked.
        /// </summary>
        protected BackupResult InternalBackup(bool verifyBeforeBackup)
        {
            lock (DatabaseAccessLock)
            {
                var wasOpen = IsOpen;
                BackupResult result;
                if (!DatabaseExists())
                {
                    result = BackupResult.Failed;
                }
                else if (verifyBeforeBackup && VerifyDatabase() != VerificationResult.Ok)
                {
                    result = BackupResult.VerificationFailed;
                }
                else
                {
                    CloseConnection();
                    result = TryFileOperation(() => File.Copy(FilePath, BakFilePath, true)) ? BackupResult.Ok : BackupResult.Failed;
                }

                Reopen(wasOpen);
                LatestBackupResult = result;
                if (result != BackupResult.Ok)
                {
                    RaiseError("Internal backup failed: " + result);
                }

                return result;
            }
        }

        /// <summary>
        /// Replaces the database with its internal backup; the old companion files are deleted
        /// first, so that no stale journal is played onto the restored file.
        /// </summary>
        protected RestoreBackupResult RestoreInternalBackup()
        {
            lock (DatabaseAccessLock)
            {
                if (!InternalDatabaseBackupExists())
                {
                    return RestoreBackupResult.NoBackupExists;
                }

                var wasOpen = IsOpen;
                CloseConnection();
                var restored = TryFileOperation(() =>
                {
                    DeleteFiles(DatabaseFilePaths);
                    File.Copy(BakFilePath, FilePath, true);
                });
                var result = restored && VerifyDatabase() == VerificationResult.Ok ? RestoreBackupResult.Ok : RestoreBackupResult.Failed;
                Reopen(wasOpen);
                return result;
            }
        }

        /// <summary>
        /// The bytes of the database file and the companion files that exist.
        /// </summary>
        protected long GetTotalStorageSize()
        {
            return DatabaseFilePaths.Where(File.Exists).Sum(path => FileHelper.GetFileSize(path));
        }

        /// <summary>
        /// The free bytes on the disk of the root directory.
        /// </summary>
        protected long GetFreeDiskSpace()
        {
            if (FreeDiskSpaceFunc != null)
            {
                return (long)FreeDiskSpaceFunc(RootDirectory);
            }

            return new DriveInfo(Path.GetFullPath(RootDirectory)).AvailableFreeSpace;
        }

        /// <summary>
        /// At most once in the check interval: when the maximum size is checked and set, raises
        /// Error when the files grow past it and ErrorRestored when they are back under it. Reads
        /// file sizes only, so it works with the connection closed.
        /// </summary>
        protected void CheckDatabaseSizeIfTimeout()
        {
            if (!CheckMaxSize || MaxSize <= 0 || DateTime.UtcNow - m_LatestSizeCheck < SizeCheckInterval)
            {
                return;
            }

            m_LatestSizeCheck = DateTime.UtcNow;
            var exceeded = GetTotalStorageSize() > MaxSize * 1024L * 1024L;
            if (exceeded == m_MaxSizeExceeded)
            {
                return;
            }

            m_MaxSizeExceeded = exceeded;
            if (exceeded)
            {
                RaiseError(string.Format("The storage is larger than its maximum size of {0} MB.", MaxSize));
            }
            else
            {
                RaiseErrorRestored("The storage is within its maximum size again.");
            }
        }

        #endregion

        #region Queries

        /// <summary>
        /// Opens the connection when needed, runs the query and hands its reader to the factory. A
        /// database error is thrown as a StorageReaderException.
        /// </summary>
        protected T Query<T>(Func<IDataReader, T> factory, string query)
        {
            lock (DatabaseAccessLock)
            {
                OpenDatabaseConnection();
                using (var command = Connection.CreateCommand())
                {
                    command.CommandText = query;
                    try
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            return factory(reader);
                        }
                    }
                    catch (DbException exception)
                    {
                        LogError("Query failed: " + query + " " + exception.Message);
                        throw new StorageReaderException("Query failed: " + query, exception);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the text on the open connection and gives the first column of the first row, or
        /// null when there is no row. Database errors are thrown to the caller.
        /// </summary>
        protected object ExecuteScalar(string commandText)
        {
            lock (DatabaseAccessLock)
            {
                using (var command = Connection.CreateCommand())
                {
                    command.CommandText = commandText;
                    var result = command.ExecuteScalar();
                    return result is DBNull ? null : result;
                }
            }
        }

        protected IEnumerable<PersistentPropertyInfo> GetPersistentPropertyInfos(Type type)
        {
            return PersistentPropertyInfoHelper.GetPersistentPropertyInfos(type);
        }

        #endregion

        #region Logging and events

        protected void LogInfo(string message)
        {
            Log.Info(Name + ": " + message);
        }

        protected void LogError(string message)
        {
            Log.Error(Name + ": " + message);
        }

        private void RaiseError(string message)
        {
            LogError(message);
            var handler = ErrorEventHandler;
            if (handler != null)
            {
                handler(this, new StorageErrorEventArgs(message));
            }
        }

        private void RaiseErrorRestored(string message)
        {
            LogInfo(message);
            var handler = ErrorRestoredEventHandler;
            if (handler != null)
            {
                handler(this, new StorageErrorRestoredEventArgs(message));
            }
        }

        #endregion

        private bool IsOpen
        {
            get { return Connection != null && Connection.State == ConnectionState.Open; }
        }

        private void Reopen(bool wasOpen)
        {
            if (wasOpen)
            {
                OpenDatabaseConnection();
            }
        }

        private bool TryFileOperation(Action operation)
        {
            try
            {
                operation();
                return true;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                LogError(exception.Message);
                return false;
            }
        }

        private static void DeleteFiles(IEnumerable<string> paths)
        {
            foreach (var path in paths.Where(File.Exists))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Lets the queued actions run, stops the worker and closes the connection; Name and
        /// RootDirectory stay readable.
        /// </summary>
        public virtual void Dispose()
        {
            if (m_IsDisposed)
            {
                return;
            }

            m_IsDisposed = true;
            ActionConsumer.Dispose();
            CloseConnection();
            GC.SuppressFinalize(this);
        }
    }
}
