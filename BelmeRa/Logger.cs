/*
 * Appends timestamped lines to a text file in a fixed subfolder of the roaming application data
 * folder. InitLogging builds the path and creates the folder and file, and it writes a start line
 * only when the file is new. WriteToLog repeats that setup before every append, so a deleted file
 * is recreated, and it passes each append through one shared auto-reset handle. All file errors
 * are swallowed.
 */
using System;
using System.IO;
using System.Threading;
using System.Globalization;

namespace BelmeRa
{
    public class Logger
    {
        static string sAppDataPath = String.Empty;

        static string sLogFilePath = String.Empty;

        static string sLogFile = String.Empty;

        /// <summary>
        /// Starts signalled so that the first write goes through. Each wait lets one writer through
        /// and resets it at once, so appends never overlap.
        /// </summary>
        internal static EventWaitHandle _waitHandle = new EventWaitHandle(true, EventResetMode.AutoReset);

        public static void InitLogging(bool bDeleteExistingLogFile)
        {
            // ApplicationData is the per-user roaming folder, so each Windows user gets a separate
            // log.
            sAppDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);

            sLogFilePath = sAppDataPath + @"\PureConnectAddIn\";

            try
            {
                if (!(Directory.Exists(sLogFilePath)))
                {
                    Directory.CreateDirectory(sLogFilePath);
                }

                sLogFile = sLogFilePath + @"Log.txt";

                if (bDeleteExistingLogFile && File.Exists(sLogFile))
                {
                    File.Delete(sLogFile);
                }

                if (!(File.Exists(sLogFile)))
                {
                    // Create returns an open stream. Closing it at once releases the file before
                    // the append below reopens it.
                    File.Create(sLogFile).Close();

                    File.AppendAllText(sLogFile, "Logging Service Started." + Environment.NewLine);
                }
            }
            catch
            {

            }
        }

        public static void WriteToLog(string logText)
        {
            try
            {
                _waitHandle.WaitOne();

                // Rebuilds the path and recreates the folder or file if either was removed since
                // the last write.
                InitLogging(false);

                // Puts the date in day-month-year order and gives the time to the millisecond. The
                // invariant culture keeps this layout independent of regional settings.
                String sCurrentTime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff", DateTimeFormatInfo.InvariantInfo);

                String sTextLine = sCurrentTime + " - " + logText + Environment.NewLine;

                File.AppendAllText(sLogFile, sTextLine);
            }
            catch
            {

            }

            // Placed after the catch so that the handle is signalled again even when the append
            // fails; otherwise every later writer would wait forever.
            _waitHandle.Set();
        }
    }
}
