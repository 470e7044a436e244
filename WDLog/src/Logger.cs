using System;
using System.Collections.Specialized;
using System.IO;

namespace WDLog
{
    /// <summary>
    /// Where a Logger writes its lines
    /// </summary>
    public enum LogType
    {
        FILE_ONLY
    }

    /// <summary>
    /// Appends timestamped lines to a log file, keeping the file under its size limit
    /// </summary>
    public class Logger
    {
        private readonly object _Lock = new object();
        private readonly long _MaxSize;
        private readonly string _FilePath;

        /// <summary>
        /// Constructor: WDLog.log under LocalApplicationData\WDLog, at most 16 MB
        /// </summary>
        public Logger()
            : this(LogType.FILE_ONLY, null, "WDLog", "WDLog.log", DefaultFolder("WDLog"), 16)
        {
        }

        /// <summary>
        /// Constructor from settings: AppName (sub-folder of LocalApplicationData), LogFileName and LogFileMaxSize (MB)
        /// </summary>
        /// <param name="cfg">Settings</param>
        public Logger(NameValueCollection cfg)
            : this(LogType.FILE_ONLY, null, cfg["AppName"], cfg["LogFileName"], DefaultFolder(cfg["AppName"]), Convert.ToInt32(cfg["LogFileMaxSize"]))
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="type">Where to log</param>
        /// <param name="company">Company name</param>
        /// <param name="application">Application name</param>
        /// <param name="fileName">Log file name</param>
        /// <param name="folderPath">Folder of the log file, created when missing</param>
        /// <param name="maxSizeInMegabytes">Size the log file is kept under</param>
        public Logger(LogType type, string company, string application, string fileName, string folderPath, int maxSizeInMegabytes)
        {
            Directory.CreateDirectory(folderPath);
            _FilePath = Path.Combine(folderPath, fileName);
            _MaxSize = maxSizeInMegabytes * 1024L * 1024L;
        }

        /// <summary>
        /// Logs a message
        /// </summary>
        public void Log(string location, string message)
        {
            Write(location, message);
        }

        /// <summary>
        /// Logs an error with its exception
        /// </summary>
        public void LogError(string location, string message, Exception ex)
        {
            Write(location, "ERROR " + message + ": " + ex);
        }

        /// <summary>
        /// Logs an error
        /// </summary>
        public void LogError(string message, string location)
        {
            Write(location, "ERROR " + message);
        }

        private static string DefaultFolder(string appName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName);
        }

        private void Write(string location, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + location + "] " + message + Environment.NewLine;
            lock (_Lock)
            {
                // A full file is moved aside to .old, so the current file never passes the limit.
                FileInfo file = new FileInfo(_FilePath);
                if (file.Exists && file.Length + System.Text.Encoding.UTF8.GetByteCount(line) > _MaxSize)
                {
                    File.Move(_FilePath, _FilePath + ".old", true);
                }
                File.AppendAllText(_FilePath, line);
            }
        }
    }
}
