using System;
using System.IO;
using AgentLibrary.ApplicationData;

namespace AgentLibrary.utils
{
    /// <summary>
    /// Appends timestamped lines to the agent's log files. A line is written only when its level is at
    /// or below AgentDetails.AgentLogLevel, so level 1 writes info lines and level 2 also writes debug lines.
    /// </summary>
    public class LogUtil
    {
        public const int LOGLEVELINFO = 1;
        public const int LOGLEVELDEBUG = 2;

        private static readonly object logLock = new object();

        public static void Log(int logLevel, string message)
        {
            Log(logLevel, AppData.LogFilePath, message);
        }

        /// <summary>
        /// Writes to the given file instead of the agent log, as the listener's own log does. Logging
        /// never throws to the caller.
        /// </summary>
        public static void Log(int logLevel, string logFilePath, string message)
        {
            if (logLevel > AgentDetails.AgentLogLevel)
            {
                return;
            }
            try
            {
                lock (logLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logFilePath));
                    File.AppendAllText(logFilePath, string.Format("{0} [{1}] {2}{3}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), logLevel == LOGLEVELDEBUG ? "DEBUG" : "INFO", message, Environment.NewLine));
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
