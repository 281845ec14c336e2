// Stand-in for the TORBETOR.Logging library (the host's trace logger, not shipped with this
// project): the members the project calls, writing each line to System.Diagnostics.Trace.
using System.Diagnostics;

namespace TORBETOR.Logging
{
    public enum LoggingLevel
    {
        Detailed,
    }

    public class LoggingManager
    {
        public static LoggingManager Instance { get; } = new LoggingManager();

        public void AddLog(LoggingLevel level, string message)
        {
            Trace.WriteLine(level + ": " + message);
        }
    }
}
