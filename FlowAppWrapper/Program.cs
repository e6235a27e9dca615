using System;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using System.IO;
using System.Reflection;

namespace FlowAppWrapper
{
    static class Program
    {
        private static System.Threading.Mutex gSingleInstanceMutex;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // A second copy exits at once without creating a window.
            if ( IsAlreadyRunning() )
            {
                return;
            }
            else
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(true);

                AppDomain.CurrentDomain.ProcessExit += new EventHandler(
                    CurrentDomain_ProcessExit);

                Application.Run(new FlowAppWrapper.FlowAppWrapperForm());
            }
        }

        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            FlowAppWrapper.FlowAppWrapperForm.LogMessage("CurrentDomain_ProcessExit()");
        }

        private static bool IsAlreadyRunning()
        {
            string assemName = new FileInfo(Assembly.GetExecutingAssembly().Location).Name;
            bool createdNew;
            // The name includes the executable's file name, so a renamed copy does not block this
            // one. The static field keeps the mutex alive for the life of the process.
            gSingleInstanceMutex =
                new System.Threading.Mutex(true, "Lorrenex connect - A program by Lorrenex, LLC - Runs on application start" + assemName, out createdNew);

            if (createdNew)
            {
                // Ownership is released at once because only the mutex's existence is checked.
                gSingleInstanceMutex.ReleaseMutex();
            }
            return !createdNew;
        }
    }
}
