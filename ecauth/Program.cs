/*
 * Starts the Windows Forms UI only when no other process holds the named mutex, whose name comes
 * from the executable's file name.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.ServiceModel;
using System.Windows.Forms;

namespace ecauth
{
    internal static class Program
    {
        private static Mutex mutex = null;

        [STAThread]
        static void Main()
        {
            if(!IsAlreadyRunning())
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
            }
        }

        private static bool IsAlreadyRunning()
        {
            string sProcessName = new FileInfo(Assembly.GetExecutingAssembly().Location).Name;

            bool bIsNew;
            // The Global\ prefix spans sessions, e.g. ecauth.exe gives Global\ecauth.exe; the
            // static field keeps the mutex alive for the process lifetime.
            mutex = new Mutex(true, "Global\\" + sProcessName, out bIsNew);
            if (bIsNew)
                mutex.ReleaseMutex();

            return !bIsNew;
        }
    }
}
