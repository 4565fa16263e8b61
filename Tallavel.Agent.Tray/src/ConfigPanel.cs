/*
 * Shows the four agent settings read through Config and writes them back once they pass Save's
 * checks. Save reports its outcome in the status label and leaves the form open, so the user can
 * correct a value and try again; Close leaves without writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Tallavel.Agent.Service;

namespace Tallavel.Agent.Tray
{
    /// <summary>
    /// Edits the agent's settings that Config reads: the server, its HTTPS port, and the tray's
    /// HelpDesk label and link.
    /// </summary>
    public partial class ConfigPanel : Form
    {
        public ConfigPanel()
        {
            InitializeComponent();

            this.Text = Strings.ConfigTitle;
            trayClickLabelLabel.Text = Strings.HelpdeskLabel;
            // ReadConfigValue gives null for a missing key, which leaves that box empty.
            serverTextBox.Text = Config.ReadConfigValue("Server");
            httpsPortTextBox.Text = Config.ReadConfigValue("HttpsPort");
            trayClickLabelTextBox.Text = Config.ReadConfigValue("TrayClickLabel");
            trayClickUrlTextBox.Text = Config.ReadConfigValue("TrayClickUrl");
        }

        private void saveButton_Click(Object sender, EventArgs e)
        {
            statusLabel.Text = Save();
        }

        private void cancelButton_Click(Object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Checks the edited settings and saves them when they are complete; returns what to tell
        /// the user.
        /// </summary>
        private string Save()
        {
            string server = serverTextBox.Text.Trim();
            string httpsPort = httpsPortTextBox.Text.Trim();
            string label = trayClickLabelTextBox.Text.Trim();
            string link = trayClickUrlTextBox.Text.Trim();
            int port;

            // The checks run in order, and only the first failure is shown; nothing is written
            // unless every check passes.
            if (!File.Exists(Config.ConfigFile))
                return String.Format(Strings.MissingConfiguration, Config.ConfigFile);
            if (server.Length == 0 || httpsPort.Length == 0)
                return Strings.MissingEditedConfigValues;
            // TryParse rejects text such as "443a", and the range check refuses "0" and "65536",
            // so only 1 to 65535 is accepted.
            if (!Int32.TryParse(httpsPort, out port) || port < 1 || port > 65535)
                return Strings.InvalidHttpsPort;
            // The label and the link must be given together: both empty is allowed and saves empty
            // values, while one without the other is refused.
            if (label.Length > 0 && link.Length == 0)
                return Strings.MissingCustomUrl;
            if (link.Length > 0 && label.Length == 0)
                return Strings.MissingCustomUrlLabel;

            Config.WriteConfigValues(new Dictionary<string, string>
            {
                { "Server", server }, { "HttpsPort", httpsPort }, { "TrayClickLabel", label }, { "TrayClickUrl", link }
            });
            return Strings.UpdatedServerConfiguation;
        }
    }
}
