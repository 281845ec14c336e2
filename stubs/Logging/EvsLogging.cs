// Stand-in for the EVS.Logging library (the host's logging package, not shipped with this
// project): the members the project calls, writing plain lines to a file in the log directory.
using System;
using System.IO;

namespace EVS.Logging
{
    public enum LoggingLevel
    {
        DEBUG = 0,
        Debug = DEBUG,
        Info = 1,
        ERROR = 2,
    }

    public class DefaultLogger
    {
        public static DefaultLogger Instance { get; } = new DefaultLogger();

        private readonly object _sync = new object();

        public string LogDirectory { get; set; } = Path.GetTempPath();

        /// <summary>Lowest level that is written.</summary>
        public LoggingLevel LoggingLevel { get; set; } = LoggingLevel.Info;

        internal void Write(LoggingLevel level, string message)
        {
            if (level < LoggingLevel)
                return;
            try
            {
                lock (_sync)
                {
                    Directory.CreateDirectory(LogDirectory);
                    File.AppendAllText(Path.Combine(LogDirectory, "log.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message + Environment.NewLine);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    public class LoggingManager
    {
        public static LoggingManager Instance { get; } = new LoggingManager();

        private DefaultLogger _logger;

        public void Initialize(DefaultLogger logger)
        {
            _logger = logger;
        }

        /// <summary>Nothing is logged before Initialize.</summary>
        public void AddLog(LoggingLevel level, string message)
        {
            _logger?.Write(level, message);
        }
    }
}
