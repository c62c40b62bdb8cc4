using System;
using System.IO;

namespace SelroRen
{
    /// <summary>
    /// Appends timestamped lines to one log file, by default CALSALORAgentInstaller.log in the agent
    /// directory. Debug lines are written only when Config.loglevel is "1" or higher.
    /// </summary>
    public class Log
    {
        private static string logPath = AppDomain.CurrentDomain.BaseDirectory + "CALSALORAgentInstaller.log";
        private static readonly object logLock = new object();

        /// <summary>
        /// isDebug true marks a detail line, written only at debug level.
        /// </summary>
        public static void LogMessage(string message, bool isDebug)
        {
            if (isDebug && !IsDebugEnabled())
            {
                return;
            }
            WriteLine(isDebug ? "DEBUG" : "INFO", message);
        }

        public static void DebugLogMessage(string message)
        {
            LogMessage(message, true);
        }

        public static void InfoLogMessage(string message)
        {
            LogMessage(message, false);
        }

        /// <summary>
        /// Later lines go to the given file. Its folder is created if missing.
        /// </summary>
        public static void setLogPath(string path)
        {
            try
            {
                string directory = Path.GetDirectoryName(Path.GetFullPath(path));
                Directory.CreateDirectory(directory);
                logPath = path;
            }
            catch (Exception e)
            {
                Console.WriteLine("Could not use log path " + path + ": " + e.Message);
            }
        }

        private static bool IsDebugEnabled()
        {
            int level;
            return int.TryParse(Config.loglevel, out level) && level >= 1;
        }

        private static void WriteLine(string level, string message)
        {
            try
            {
                lock (logLock)
                {
                    File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Could not write log: " + e.Message);
            }
        }
    }
}
