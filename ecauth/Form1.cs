using System;
using System.Linq;
using System.Windows.Forms;

namespace ecauth
{
    public partial class Form1 : Form
    {
        private EcAuthInterface _theEcAuthInterface;

        /// <summary>
        /// The message is what ecauth was started with: its arguments after the program's name,
        /// joined by a space.
        /// </summary>
        private readonly string _message = string.Join(" ", Environment.GetCommandLineArgs().Skip(1));

        public Form1()
        {
            InitializeComponent();

            this.Load += new System.EventHandler(this.OnLoad);

            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnClosing);
        }

        private void OnLoad(object sender, System.EventArgs e)
        {
            _theEcAuthInterface = new EcAuthInterface();

            _theEcAuthInterface.InitializeInterface();

            if (_theEcAuthInterface.IsInterfaceAlive() && !string.IsNullOrEmpty(_message))
            {
                _theEcAuthInterface.OnEcAuthMessage(_message);
            }

            // Closing is deferred with BeginInvoke because Load runs before the form is first shown.
            this.BeginInvoke(new MethodInvoker(this.Close));
        }

        private void OnClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            _theEcAuthInterface?.CloseInterface();
        }
    }
}
