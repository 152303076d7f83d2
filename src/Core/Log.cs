using System;
using System.IO;

namespace DrareBex.Launcher.Core
{
    /// <summary>
    /// The launcher's log: one line per event in launcher.log under the install root, and on the
    /// console as well for headless runs.
    /// </summary>
    public static class Log
    {
        private const string FileName = "launcher.log";
        private static readonly object _gate = new object();

        /// <summary>The log file, or null when it could not be written.</summary>
        public static string FilePath { get; private set; }

        /// <summary>Also writes each line to the console; set by headless runs.</summary>
        public static bool Echo { get; set; }

        /// <summary>
        /// Starts logging to root, creating the folder on a first run. It runs before anything else
        /// at startup, so it never throws: an unwritable log only leaves FilePath null.
        /// </summary>
        public static void Open(string root)
        {
            try
            {
                Directory.CreateDirectory(root);
                var path = Path.Combine(root, FileName);
                File.AppendAllText(path, "");
                FilePath = path;
            }
            catch (Exception) { FilePath = null; }
        }

        public static void Info(string message) => Write("INFO", message);

        public static void Error(string message, Exception ex) => Write("ERROR", message + ": " + ex);

        private static void Write(string level, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}";
            // Serialized, because progress reports and downloads log from pool threads at once.
            lock (_gate)
            {
                if (Echo) Console.WriteLine(line);
                // Opened and closed per line, so Uninstall can remove the folder while this process
                // is still exiting. A line that can't be written is dropped rather than thrown.
                try { if (FilePath != null) File.AppendAllText(FilePath, line + Environment.NewLine); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
