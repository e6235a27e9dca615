using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace TeamsClientLib
{
    /// <summary>
    /// Class that writes log messages to a file
    /// </summary>
    public class Logger
    {
        #region Local Variables
        /// <summary>
        /// Paths stay empty until InitLogging runs; WriteToLog calls it first, so a path is always
        /// set before a write.
        /// </summary>
        private static string appDataFolder = string.Empty;
        private static string logFolder = string.Empty;
        private static string logFile = string.Empty;
        #endregion
        #region Public Methods
        /// <summary>
        /// Starts signalled so the first writer does not block. WaitOne lets one writer through
        /// and resets it at once, so two threads never append together.
        /// </summary>
        internal static EventWaitHandle LogLock = new EventWaitHandle(true, EventResetMode.AutoReset);
        /// <summary>
        /// Initializes the logging.
        /// </summary>
        public static void InitLogging(bool bDeleteExistingLogFile)
        {
            // Roaming AppData, so the log lives under the current user's profile, not the machine.
            appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            logFolder = appDataFolder + "\\TeamsPresence\\Logs";
            try
            {
                if (!Directory.Exists(logFolder))
                {
                    Directory.CreateDirectory(logFolder);
                }
                logFile = logFolder + "\\TeamsPresenceMonitor.log";
                // A fresh start can discard the previous run's log; WriteToLog always passes false
                // to keep appending.
                if (bDeleteExistingLogFile)
                {
                    if (File.Exists(logFile))
                    {
                        File.Delete(logFile);
                    }
                }
                if (!File.Exists(logFile))
                {
                    // Close releases the handle from File.Create at once, otherwise the later
                    // append would hit a sharing violation.
                    File.Create(logFile).Close();
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Writes to log.
        /// </summary>
        /// <param name="logText">The log text.</param>
        public static void WriteToLog(string logText)
        {
            try
            {
                // Set runs after the try block, so the gate reopens even when the write throws;
                // logging failures are swallowed and never reach the caller.
                LogLock.WaitOne();
                // Re-run on every write so a deleted log folder or file is recreated instead of
                // failing the append.
                InitLogging(false);
                string logMessage = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff", DateTimeFormatInfo.InvariantInfo)
                    + " : " + logText + Environment.NewLine;
                File.AppendAllText(logFile, logMessage);
            }
            catch (Exception)
            {
            }
            LogLock.Set();
        }
        #endregion
    }
}
