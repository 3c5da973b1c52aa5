/*
 * Routes the storage providers' informational and error messages, with an optional exception, to
 * one log4net logger, and wraps two file queries: whether a path exists and its length in bytes.
 */
using System;
using System.IO;

namespace Neo.ApplicationFramework.Storage.Providers.CommonDatabase
{
    /// <summary>
    /// The storage providers' log.
    /// </summary>
    public static class Log
    {
        private static readonly log4net.ILog s_Log = log4net.LogManager.GetLogger(typeof(Log));

        public static void Info(string message)
        {
            s_Log.Info(message);
        }

        public static void Error(string message)
        {
            s_Log.Error(message);
        }

        public static void Error(string message, Exception exception)
        {
            s_Log.Error(message, exception);
        }
    }

    public static class FileHelper
    {
        public static bool Exists(string path)
        {
            return File.Exists(path);
        }

        public static long GetFileSize(string path)
        {
            // FileInfo.Length throws FileNotFoundException when the file is missing, so check
            // Exists first.
            return new FileInfo(path).Length;
        }
    }
}
