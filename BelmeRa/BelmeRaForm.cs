/*
 * Hosts the pipe interface in a form that stays hidden. The constructor prepares the log and opens
 * the pipe before the message loop starts, Load hides the window, and closing the form closes the
 * pipe. An exit command from the pipe comes back through CloseExtensionApplication, which closes
 * the form and so runs OnClosing.
 */
using System;
using System.Windows.Forms;

using Newtonsoft.Json;

namespace BelmeRa
{
    public partial class BelmeRaForm : Form
    {
        private bool bLogging;

        private LorrenexPureConnectInterface _theLorrenexPureConnectInterface;

        public BelmeRaForm()
        {
            InitializeComponent();

            // Runs before the interface is built so that the log folder and file exist before any
            // line is written.
            Logger.InitLogging(false);

            // The interface keeps a reference to this form so that an exit command received on the
            // pipe can close it.
            _theLorrenexPureConnectInterface = new LorrenexPureConnectInterface(this);

            this.Load += new System.EventHandler(this.OnLoad);

            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnClosing);

            // Called after both handlers are attached, so the pipe connection is attempted before
            // Application.Run shows the form.
            _theLorrenexPureConnectInterface.Initialize();
        }

        private void OnLoad(object sender, System.EventArgs e)
        {
            LogThis("Starting BelmeRaForm OnLoad");

            // Posting the hide defers it until Load has returned. A Hide inside Load itself would
            // be undone when the form is then made visible.
            this.BeginInvoke(new MethodInvoker(WindowHide));

            LogThis("Ending BelmeRaForm OnLoad");
        }

        private void OnClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            LogThis("Starting BelmeRaForm OnClosing");

            _theLorrenexPureConnectInterface.Close();

            LogThis("Ending BelmeRaForm OnClosing");
        }

        internal void CloseExtensionApplication()
        {
            LogThis("Starting CloseExtensionApplication");

            // Raises FormClosing, so OnClosing closes the pipe before the form goes away.
            this.Close();

            LogThis("Ending CloseExtensionApplication");
        }

        private void LogThis(string logString)
        {
            if (!bLogging)
            {
                return;
            }

            Logger.WriteToLog(logString);
        }

        private void timer1_Tick(object sender, EventArgs e)
        {

        }

        private void WindowHide()
        {
            LogThis("Hiding window");

            this.Hide();
        }
    }
}
