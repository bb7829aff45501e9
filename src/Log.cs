/*
 * Appends timestamped error entries to a log file beside the settings file. Called from error
 * paths, so it never throws.
 */
using System;
using System.IO;

namespace StatBar
{
    internal static class Log
    {
        /// <summary>
        /// Set by Main; while it is null nothing is written.
        /// </summary>
        public static string FilePath;

        public static void Error(string message, Exception ex)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.AppendAllText(FilePath, String.Format("{0:yyyy-MM-dd HH:mm:ss}  {1}\r\n{2}\r\n\r\n",
                    DateTime.Now, message, ex));
            }
            catch { }
        }
    }
}
