using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;

using FlowAppWrapper.Tracker;

using FlowLight;

using Shared;
using Shared.Data;

namespace FlowAppWrapper
{
    /// <summary>
    /// Hidden host window. It owns the pipe interface, the trackers and the FlowLight handler, and
    /// it wires up load, close and power events.
    /// </summary>
    public class FlowAppWrapperForm : Form
    {
        private LorrenexConnectFlowInterface gLorrenexConnectFlowInterface;

        internal FlowTracker.Daemon gFlowTracker;
        internal WindowsActivityTracker.Daemon gWindowsActivityTracker;
        internal FlowLight.Handler gFlowHandler;

        private System.ComponentModel.IContainer components = null;
        
        ////////////////////////////////////////////
        // logging Zone
        ////////////////////////////////////////////
        
        static String gStrUserPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        static String gStrLoggingDir = gStrUserPath + @"\Lorrenex_DEBUG";
        static String gStrLogFile = gStrLoggingDir;

        /// <summary>
        /// Logging is off unless this is true. Every log call returns at once otherwise.
        /// </summary>
        static bool gLoggingActivated = false;
        
        internal string Caption = "Unknown";
        internal string StatusText = "Initializing";

        /// <summary>
        /// Creates the log folder and file under roaming AppData. Passing true starts a fresh log.
        /// Errors are swallowed so logging can never stop the app.
        /// </summary>
        static void InitLogDir(Boolean bDeleteIfExists)
        {
            if( !gLoggingActivated )
            {
                return;
            }

            gStrUserPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            gStrLoggingDir = gStrUserPath + @"\Lorrenex_DEBUG";

            try
            {
                if (!Directory.Exists(gStrLoggingDir))
                {
                    Directory.CreateDirectory(gStrLoggingDir);
                }

                // The field starts out as the folder; from here on it holds the log file's full path.
                gStrLogFile = gStrLoggingDir + @"\FlowAppWrapper_LOG.txt";

                if (bDeleteIfExists && File.Exists(gStrLogFile))
                {
                    File.Delete(gStrLogFile);
                }

                if( !File.Exists(gStrLogFile) )
                {
                    File.Create(gStrLogFile).Close();

                    File.AppendAllText(gStrLogFile, "LOG Started");
                    File.AppendAllText(gStrLogFile, Environment.NewLine);
                }
            }
            catch( Exception )
            {
            }
        }
        
        internal static void LogMessage(String s)
        {
            if( !gLoggingActivated )
            {
                return;
            }

            try
            {
                // Run on every message, so a log folder or file deleted while running is
                // recreated.
                InitLogDir( false );
            
                // The invariant culture keeps the timestamp format the same whatever the user's
                // locale.
                File.AppendAllText( gStrLogFile, DateTime.Now.ToString( "G", DateTimeFormatInfo.InvariantInfo ) + " " );
                File.AppendAllText( gStrLogFile, s );
                File.AppendAllText( gStrLogFile, Environment.NewLine );
            }
            catch( Exception )
            {
            }
        }


        ////////////////////////////////////////////

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll")]
        internal static extern bool SetEvent(IntPtr hHandle);

        [DllImport("kernel32.dll")]
        internal static extern IntPtr CreateEvent(IntPtr lpEventAttributes,
            bool bManualReset, bool bInitialState, string lpName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);


        public FlowAppWrapperForm()
        {

            // constructor

            InitializeComponent();

            if( gLoggingActivated )
            {
                InitLogDir( true );
            }

            // create an interface/ipc to connect to our Skype client
            gLorrenexConnectFlowInterface = new LorrenexConnectFlowInterface(this);

            // add event handler for form load, form closing, and OS power mode change
            this.Load += new EventHandler(this.HandleFormLoad);
            this.FormClosing += new FormClosingEventHandler( this.HandleFormClosing );

            SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(this.OnPowerModeChanged);

            // initialize communication interfaces
            gLorrenexConnectFlowInterface.Initialize();

            LogMessage("ManagedFlowMonitorInterface object created");
        }

        private void HandleFormLoad(object sender, EventArgs e)
        {
            LogMessage("HandleFormLoad()");

            try
            {
                // Deferred with BeginInvoke because the form becomes visible after Load returns. A
                // Hide inside Load would be undone when the form is shown.
                this.BeginInvoke(new MethodInvoker(HideMe));
                // Runs synchronously. An exception is only logged and can leave the trackers
                // partly started.
                StartFlowApp();
            }
            catch( Exception exception )
            {

                LogMessage("HandleFormLoad() exception: " + exception.Message);
            }

            LogMessage("HandleFormLoad() done");
        }

        private void HandleFormClosing(object sender, FormClosingEventArgs e)
        {
            LogMessage("HandleFormClosing()");

            // Trackers are stopped before the pipe closes.
            StopFlowApp();

            // end named pipe communication with Skype
            gLorrenexConnectFlowInterface.Close();

            LogMessage("HandleFormClosing() done");
        }

        /// <summary>
        /// Stops the application execution
        /// </summary>
        internal void StopMyApp()
        {
            LogMessage("StopMyApp()");

            StopFlowApp();

            gLorrenexConnectFlowInterface.Close();

            // Exit does not return. ProcessExit handlers still run, and the exit code is 1.
            System.Environment.Exit(1);

            LogMessage("StopMyApp() done");
        }

        /// <summary>
        /// Suspend pauses the trackers and FlowLight, and Resume continues them. StatusChange is
        /// ignored. All exceptions are swallowed.
        /// </summary>
        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            try
            {
                if (e.Mode == PowerModes.Resume)
                {
                    onResume();
                }
                else if (e.Mode == PowerModes.StatusChange)
                {
                }
                else if (e.Mode == PowerModes.Suspend)
                {
                    onSuspend();
                }
            }
            catch
            {

            }

        }

        private void onSuspend()
        {
            PauseFlowApp();
        }

        private void onResume()
        {
            ContinueFlowApp();
        }


        // Start and stop FlowApp components

        public void StartFlowApp()
        {
            LogMessage("StartFlowApp()");

            // The "Clifton Labs" folder must exist before the database is opened.
            string roamingPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Clifton Labs");

            if (!System.IO.Directory.Exists(roamingPath))
            {
                System.IO.Directory.CreateDirectory(roamingPath);
            }

            Shared.Data.Database.GetLocalDatabaseSavePath();

            /* Force the database to create itself so we don't get the spurious faults when we load the splash and main screen at application start. */
            Shared.Data.Database.GetInstance().Connect();

            // Registration order is also the order in which trackers are started, stopped and
            // upgraded.
            gWindowsActivityTracker = new WindowsActivityTracker.Daemon();
            TrackerManager.GetInstance().Register(gWindowsActivityTracker);

            TrackerManager.GetInstance().Register(new UserInputTracker.Daemon());

            gFlowTracker = new FlowTracker.Daemon();
            TrackerManager.GetInstance().Register(gFlowTracker);

            gFlowHandler = FlowLight.Handler.GetInstance();
            // Receives the manager's own list, so it also sees trackers registered later.
            FlowLight.Handler.GetInstance().SetTrackers(TrackerManager.GetInstance().GetTrackers());
            
            // load latest settings

            LogMessage("LoadAndSetCurrentSettings()");

            // When FlowLight is disabled, no presence changes reach the pipe, but the trackers
            // still start.
            if( FlowLight.Handler.GetInstance().FlowLightEnabled )
            {
                // Handlers are attached before Start so the started event and the first status
                // change are not missed.
                FlowLight.Handler.GetInstance().OnPresenceChange += handle_new_FlowLight_PresenceStatus;
                FlowLight.Handler.GetInstance().FlowLightStarted += FlowLight_FlowLightStarted;
                FlowLight.Handler.GetInstance().Start();
            }

            LogMessage("LoadAndSetCurrentSettings() done");

            // start activity monitoring
            TrackerManager.GetInstance().Start();
        }

        /// <summary>
        /// Through TrackerManager this also disconnects the database and stops FlowLight.
        /// </summary>
        public void StopFlowApp()
        {
            TrackerManager.GetInstance().Stop();
        }

        public void PauseFlowApp()
        {
            TrackerManager.GetInstance().Pause();
        }

        public void ContinueFlowApp()
        {
            TrackerManager.GetInstance().Continue();
        }



        /// <summary>
        /// Invoked when FlowLight signals a presence status change.
        /// </summary>
        /// <param name="p"></param>
        private void handle_new_FlowLight_PresenceStatus(FlowLight.Handler.PresenceChangeEventArgs p)
        {
            // Exceptions are swallowed so a pipe failure cannot break FlowLight's event raising.
            try
            {
                LogMessage("Activity: " + p.presenceStatus.presenceActivity);
                LogMessage("Source: " + p.presenceStatus.source);

                gLorrenexConnectFlowInterface.SetInitialPresenceStatusAndSource(p.presenceStatus.presenceActivity, p.presenceStatus.source);
            }
            catch (Exception)
            {
            }
        }


        private void FlowLight_FlowLightStarted(object sender, EventArgs e)
        {
            // after the flowlight has been initialized, inform the FlowApp controller
            gLorrenexConnectFlowInterface.TransmitSkypeWindowEvent();
        }

        private void HideMe()
        {
            this.Hide();
        }

        // Dispose of window

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FlowAppWrapperForm));
            this.SuspendLayout();
            // 
            // FlowAppWrapperForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(48, 25);
            this.ControlBox = false;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FlowAppWrapperForm";
            this.ShowInTaskbar = false;
            this.Text = "FlowAppWrapper";
            this.ResumeLayout(false);
        }
    }
}
