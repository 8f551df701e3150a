/*
 * Appends timestamped lines to LorleNia.log in the folder the assembly was loaded from, only while
 * isWriteLog is true; the lock serializes writers in the process and any I/O failure is swallowed.
 */
using System;
using System.IO;
using System.Reflection;

namespace LorleNia
{
    /// <summary>
    /// the plug-in's log: LorleNia.log beside LorleNia.dll.config, written while isWriteLog is on
    /// </summary>
    static class LogHelper
    {
        public static bool isWriteLog = false;
        private static readonly object _Locker = new object();

        public static void WriteLog(string message)
        {
            if (!isWriteLog)
            {
                return;
            }
            try
            {
                // CodeBase is a URI; LocalPath turns it into a file system path.
                string folder = Path.GetDirectoryName(new System.Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
                string logFile = Path.Combine(folder, "LorleNia.log");
                lock (_Locker)
                {
                    File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
