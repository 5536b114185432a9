using System;
using System.IO;

namespace ElreRo.Common
{
    [Flags]
    public enum LogType
    {
        File = 1,
        FILE = File,
        Service = 2,
        Database = 4,
        EventLog = 8,
        CONSOLE = 16,
        DEBUG = 32,
        DIAGNOSTIC = 64,
        Error = 128,
        ERROR = Error,
        UI = 256,
        /// <summary>
        /// Both flags set, so one entry counts as both file and UI.
        /// </summary>
        FILE_AND_UI = File | UI,
        FileOnly = 512,
        FILE_ONLY = FileOnly,
        IMPORTANT_INFO = 1024,
        INF = 2048,
        CCC = 4096
    }

    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// Appends log lines to Logs/hub.log under the data folder.
    /// </summary>
    public static class FileLogger
    {
        static readonly object _lock = new object();

        public static string LogPath => Path.Combine(Constants.DataPath, "Logs", "hub.log");

        public static void Log(LogType type, string message, string source = null)
        {
            try
            {
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{type}]{(source == null ? "" : "[" + source + "]")} {message}{Environment.NewLine}";
                // The lock orders writers within this process only.
                lock (_lock)
                {
                    // Created on every write, so a deleted Logs folder comes back.
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    File.AppendAllText(LogPath, line);
                }
            }
            catch
            {
            }
        }
    }
}
