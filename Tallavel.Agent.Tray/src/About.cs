using System;
using System.Reflection;
using System.Windows.Forms;

namespace Tallavel.Agent.Tray
{
    public partial class About : Form
    {
        public About()
        {
            InitializeComponent();

            productLabel.Text = Strings.AboutAgent;
            // The version is read from the executing assembly, so it shows the tray app's own
            // assembly version.
            versionLabel.Text = String.Format("Version {0}", Assembly.GetExecutingAssembly().GetName().Version);
            copyrightLabel.Text = Strings.Copyright;
        }

        private void okButton_Click(Object sender, EventArgs e)
        {
            Close();
        }
    }
}
