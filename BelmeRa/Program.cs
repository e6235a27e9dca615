/*
 * Starts the hidden form only when no other process has created the global named mutex for the
 * same executable file name, so only one copy runs on the machine at a time.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

namespace BelmeRa
{
    static class Program
    {
        private static Mutex mutex;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            if (IsAnotherInstanceRunning())
            {
                return;
            }

            Application.EnableVisualStyles();

            Application.SetCompatibleTextRenderingDefault(false);

            Application.Run(new BelmeRaForm());
        }

        static bool IsAnotherInstanceRunning()
        {
            string currentProcessName = new FileInfo(Assembly.GetExecutingAssembly().Location).Name;

            bool mutexCreated;

            // The Global\ prefix makes the name visible across all sessions on the machine.
            // mutexCreated is false when the mutex already exists.
            mutex = new Mutex(true, @"Global\" + currentProcessName, out mutexCreated);

            if (mutexCreated)
            { 
                // Ownership is released at once, but the static field keeps the handle open. The
                // named mutex therefore exists while this process runs, and later starts find it
                // already there.
                mutex.ReleaseMutex();  
            }

            return !mutexCreated;
        }
    }
}
