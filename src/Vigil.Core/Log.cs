/*
 * Appends timestamped lines to one shared log file under a process-wide lock, creating the data
 * folder first and swallowing every error.
 */
using System;
using System.IO;

namespace Vigil.Core
{
    public static class Log
    {
        private static readonly object Gate = new object();

        public static void Write(string message)
        {
            try
            {
                lock (Gate)
                {
                    Paths.EnsureDataDir();
                    var fi = new FileInfo(Paths.LogFile);
                    // Past about 2 MB the log is deleted outright, so the next append starts a
                    // fresh file.
                    if (fi.Exists && fi.Length > 2_000_000) fi.Delete();
                    File.AppendAllText(Paths.LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
                }
            }
            catch { /* logging must never crash the service */ }
        }
    }
}
