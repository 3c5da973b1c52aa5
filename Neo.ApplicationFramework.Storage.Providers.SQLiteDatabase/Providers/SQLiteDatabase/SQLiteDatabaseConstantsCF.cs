using System;

namespace Neo.ApplicationFramework.Storage.Providers.SQLiteDatabase
{
    public static class SQLiteDatabaseConstantsCF
    {
        /// <summary>
        /// The extensions of the files SQLite keeps beside a database "x.db".
        /// </summary>
        public static readonly string[] AdditionalDatabaseFileExtensions = { "db-wal", "db-shm", "db-journal" };

        /// <summary>
        /// The paths of further binary files of the provider to delete; there are none here.
        /// </summary>
        public static readonly string[] AdditionalBinaryFiles = new string[0];

        private const long PageSize = 4096;

        /// <summary>
        /// The byte size the journal is kept within: 4 MiB (1024 pages of 4096 bytes), or a
        /// hundredth of a smaller disk, at least 512 KiB; always whole pages.
        /// </summary>
        public static long JournalSizeLimitForTarget(long diskSize)
        {
            var limit = Math.Min(4L * 1024 * 1024, Math.Max(512L * 1024, diskSize / 100));
            return limit / PageSize * PageSize;
        }
    }
}
