using System;
using System.IO;

namespace Mivanix.EslControl
{
    /// <summary>
    /// The event log. Its store is a text file with one tab-separated record a line.
    /// </summary>
    public static class DatabaseHelper
    {
        private static readonly object logLock = new object();
        private static StreamWriter logWriter = null;

        /// <summary>
        /// File the event log is written to.
        /// </summary>
        public static string LogFile { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mivanix", "EventLog.txt");

        /// <summary>
        /// Opens the event log for appending; an open log stays open.
        /// </summary>
        public static void StartLogging()
        {
            lock (logLock)
            {
                if (logWriter != null)
                    return;
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                logWriter = new StreamWriter(LogFile, true) { AutoFlush = true };
            }
        }

        /// <summary>
        /// Closes the event log.
        /// </summary>
        public static void StopLogging()
        {
            lock (logLock)
            {
                logWriter?.Dispose();
                logWriter = null;
            }
        }

        /// <summary>
        /// Writes one record when the log is open.
        /// </summary>
        internal static void WriteRecord(params string[] fields)
        {
            lock (logLock)
            {
                logWriter?.WriteLine(string.Join("\t", fields));
            }
        }
    }
}
