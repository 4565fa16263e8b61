/*
 * Runs the agent's notification-area icon and its context menu from a form that is never shown.
 * The static constructor picks the log locations and configures log4net before any instance
 * exists. The constructor then connects a shared ServiceController to the agent service, shows the
 * Administration menu only to privileged processes, loads the icon and starts a five-minute poll
 * for a replaced custom icon, and resolves the help-desk link. Menu-opening events re-read the
 * service state and configuration each time. Start, Stop, Restart and Scan Now act on the service
 * through the controller and report the outcome in message boxes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Tallavel.Agent.Common.Security;
using Tallavel.Agent.Service;
using Tallavel.Agent.Service.Os.Windows.Wmi;
using log4net;

namespace Tallavel.Agent.Tray
{
    public partial class Tray : Form
    {
        /// <summary>
        /// Has a leading slash, so combining it with Config.BaseUri replaces the base's whole path:
        /// a base whose path is /agent/ yields the same host with the path /helpdesk.
        /// </summary>
        const string _helpdeskUrl = "/helpdesk";
        /// <summary>
        /// File names only; the static constructor places both under the log folder of the install
        /// directory, whether or not the process is privileged.
        /// </summary>
        const string _serviceLogFile = @"agent.log";
        const string _upgradeLogFile = @"update.log";

        private string _serviceName;
        /// <summary>
        /// Static so that LastResortHandler can use it; the static constructor sets it first, and
        /// each instance constructor replaces it with a logger named after the runtime type.
        /// </summary>
        private static log4net.ILog _log;
        /// <summary>
        /// Target opened by a double-click or by the first menu item; SetupTrayClick rebuilds it
        /// each time the menu opens and falls back to the help-desk address.
        /// </summary>
        private Uri _trayClickUri = null;
        /// <summary>
        /// Kept in a field so the polling timer stays referenced; an unreferenced
        /// System.Threading.Timer can be garbage-collected and stop firing.
        /// </summary>
        private System.Threading.Timer _iconTimer;

        public static FileInfo LogFile { get; private set; }

        public static FileInfo ServiceLogFile { get; private set; }

        public static FileInfo UpgradeLogFile { get; private set; }

        /// <summary>
        /// One controller shared by all the service menu items; it caches the status, so each
        /// handler calls Refresh before reading Status.
        /// </summary>
        private static System.ServiceProcess.ServiceController _service;

        public static System.ServiceProcess.ServiceController Service
        {
            get { return Tray._service; }
            private set { Tray._service = value; }
        }

        /// <summary>
        /// Runs once, before the first Tray is created or any static member is used, so logging is
        /// configured before the instance constructor logs anything.
        /// </summary>
        static Tray()
        {
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            // Only a privileged process logs under the install directory; any other process writes
            // to the temp path of the current user.
            string logDir =  Tallavel.Agent.Common.Security.Util.IsProcessPrivileged ? Path.Combine(Config.InstallDirectory, @"log") : Path.GetTempPath();
            LogFile = new FileInfo(Path.Combine(logDir, "Tallavel Agent App.log"));
            ServiceLogFile = new FileInfo(Path.Combine(Config.InstallDirectory, Path.Combine(@"log", _serviceLogFile)));
            UpgradeLogFile = new FileInfo(Path.Combine(Config.InstallDirectory, Path.Combine(@"log", _upgradeLogFile)));

            // These properties are set before Configure is called, so the XML configuration can
            // already read the folder and file name chosen above when it is applied.
            log4net.GlobalContext.Properties["LogDir"] = LogFile.DirectoryName;
            log4net.GlobalContext.Properties["LogName"] = LogFile.Name;
            log4net.Config.XmlConfigurator.Configure();
        }

        public Tray()
        {
            _log = LogManager.GetLogger(this.GetType());

            Tallavel.Agent.Common.Project.EnsureUniqueInstance("Tallavel Agent App");

            // Must run before the lines below, because it creates the icon and menu items they
            // refer to.
            InitializeComponent();

            _serviceName = Strings.ServiceName;
            // Creating the controller does not contact the service, so an uninstalled service only
            // shows up later, when Status is read.
            Service = new System.ServiceProcess.ServiceController(_serviceName);

            agentIcon.DoubleClick += new EventHandler(agentIcon_DoubleClick);

            // Hiding and disabling Administration also hides Configuration, Service and Scan Now,
            // which exist only in its drop-down.
            if (Tallavel.Agent.Common.Security.Util.IsProcessPrivileged)
            {
                this.administrationToolStripMenuItem.Visible = true;
                this.administrationToolStripMenuItem.Enabled = true;
            }
            else
            {
                this.administrationToolStripMenuItem.Visible = false;
                this.administrationToolStripMenuItem.Enabled = false;
            }
            // The icon timer may start here with a due time of zero, so its first check runs at
            // once on a pool thread.
            SetupIconUpdate();
            SetupTrayClick();
            _log.Debug("initialized");
        }

        /// <summary>
        /// Chooses the menu label and the URI used by OpenTrayUrl from the TrayClickLabel and
        /// TrayClickUrl config values. Both must be non-empty; otherwise the default help-desk
        /// label and address are used. Runs at construction and on every menu opening.
        /// </summary>
        private void SetupTrayClick()
        {
            string label = Config.ReadConfigValue("TrayClickLabel");
            string link = Config.ReadConfigValue("TrayClickUrl");
            // Reset first, so that a link removed from the config since the last call falls back
            // to the default instead of keeping the old target.
            _trayClickUri = null;
            if (!String.IsNullOrEmpty(label) && !String.IsNullOrEmpty(link))
            {
                try
                {
                    openHelpDeskToolStripMenuItem.Text = label;
                    _trayClickUri = System.Text.RegularExpressions.Regex.IsMatch(link, "^https?://", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? new Uri(link) : new Uri(String.Format("http://{0}", link));
                }
                catch (System.FormatException)
                {
                    // UriFormatException derives from FormatException, so a malformed link lands
                    // here.
                    _log.WarnFormat("invalid tray click label ({0}) or link ({1}) specified; using default helpdesk", label, link);
                }
            }
            // Reached when either config value is empty or the link failed to parse.
            if (_trayClickUri == null)
            {
                openHelpDeskToolStripMenuItem.Text = "Open HelpDesk";
                _trayClickUri = new Uri(Config.BaseUri, _helpdeskUrl);
            }
        }

        /// <summary>
        /// Loads the tray icon, preferring agent_custom.ico over agent.ico in the install
        /// directory, then polls every five minutes for a newer custom icon. If neither file exists
        /// or loading fails, the icon keeps the designer's resource image and no timer is started.
        /// </summary>
        private void SetupIconUpdate()
        {
            _log.InfoFormat("setting up agent update");

            FileInfo defaultIcon = new FileInfo(Path.Combine(Config.InstallDirectory, @"agent.ico"));
            FileInfo customIcon = new FileInfo(Path.Combine(Config.InstallDirectory, @"agent_custom.ico"));
            if (!defaultIcon.Exists && !customIcon.Exists)
            {
                _log.Error("missing required icon");
            }
            else
            {
                string iconPath = customIcon.Exists ? customIcon.FullName : defaultIcon.FullName;

                try
                {

                    agentIcon.ContextMenuStrip = contextMenu;
                    agentIcon.Icon = new System.Drawing.Icon(iconPath);
                    agentIcon.Visible = true;
                }
                catch (Exception ex)
                {
                    _log.ErrorFormat("Caught exception in icon update handler: {0}", ex);
                    return;
                }

                // Baseline for change detection. When no custom icon exists yet, FileInfo reports
                // a fixed minimum time instead of throwing, so a custom icon added later counts as
                // newer.
                DateTime lastMod = customIcon.LastWriteTimeUtc;

                // With a due time of zero and a five-minute period, the first check runs at once
                // and then every five minutes; the lambda captures lastMod and updates it across
                // ticks.
                _iconTimer = new System.Threading.Timer(
                    s =>
                    {
                        try
                        {
                            _log.DebugFormat("looking for updated custom agent icon at {0}",
                                             customIcon.FullName);

                            // A new FileInfo is built on each tick because FileInfo caches Exists
                            // and the file times from its first read, so customIcon would keep
                            // reporting stale values.
                            FileInfo updatedIcon = new FileInfo(customIcon.FullName);
                            if (updatedIcon.Exists)
                            {
                                // Only a strictly later write time triggers a reload; a
                                // replacement file carrying an older timestamp is ignored.
                                if (updatedIcon.LastWriteTimeUtc > lastMod)
                                {
                                    lastMod = updatedIcon.LastWriteTimeUtc;
                                    _log.DebugFormat("agent icon has been updated at {0}",
                                                     lastMod);

                                    // The timer runs on a pool thread; the icon and menu are changed
                                    // on the UI thread.
                                    Invoke((MethodInvoker)(() =>
                                    {
                                        agentIcon.ContextMenuStrip = contextMenu;
                                        agentIcon.Icon = new System.Drawing.Icon(updatedIcon.FullName);
                                        agentIcon.Visible = true;
                                        contextMenu.Refresh();
                                    }));
                                }
                                else
                                {
                                    _log.DebugFormat(
                                        "custom agent icon at {0} has not been updated (lwt {1}, prv = {2}",
                                        customIcon.FullName, updatedIcon.LastWriteTimeUtc, lastMod);
                                }
                            }
                            else
                            {
                                _log.DebugFormat("failed to find updated custom agent icon at {0}",
                                                 customIcon.FullName);
                            }

                        }
                        catch (Exception ex)
                        {
                            // Any failure is logged here, including one raised on the UI thread
                            // inside Invoke, which Invoke rethrows on this thread; the timer keeps
                            // running for the next tick.
                            _log.ErrorFormat("Caught exception in icon update handler: {0}", ex);
                        }
                    }, null, new TimeSpan(0), new TimeSpan(0, 5, 0));
            }
        }

        /// <summary>
        /// Together with the designer's zero opacity, missing taskbar entry and minimized state,
        /// hiding on load leaves only the tray icon visible.
        /// </summary>
        private void Tray_Load(Object sender, EventArgs e)
        {
            Hide();
        }

        private void agentIcon_DoubleClick(Object sender, EventArgs e)
        {
            OpenTrayUrl();
        }

        private void exitToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            // Ends the message loop, so Application.Run in Main returns.
            Application.Exit();
        }

        private void aboutToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            // Each click opens a new modeless About window.
            About about = new About();
            about.Show();
        }

        private void startToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            // Refresh discards the cached status so that the check below sees the current state.
            Service.Refresh();

            // Start is attempted only from Stopped; any other state, including the pending ones,
            // gets an error message naming that state.
            if (Service.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
            {
                try
                {
                    // Start returns once the request is sent, without waiting for Running, so the
                    // menu state set next may still show a pending status.
                    Service.Start();
                    SetupServiceToolstripState();

                    MessageBox.Show(String.Format(Strings.ServiceStarted, Service.DisplayName), Strings.ServiceControlTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(String.Format(Strings.ServiceError, Service.DisplayName, ex.Message), Strings.ServiceControlTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                MessageBox.Show(String.Format(Strings.ServiceInvalidStateForOp, Service.DisplayName, Service.Status), Strings.ServiceControlTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void stopToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            // Refreshed for the same reason as in Start; only a Running service is stopped.
            Service.Refresh();

            if (Service.Status == System.ServiceProcess.ServiceControllerStatus.Running)
            {
                try
                {
                    // Like Start, Stop does not wait, so the status text may still read
                    // StopPending.
                    Service.Stop();
                    SetupServiceToolstripState();

                    MessageBox.Show(String.Format(Strings.ServiceStopped, Service.DisplayName), Strings.ServiceControlTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(String.Format(Strings.ServiceError, Service.DisplayName, ex.Message), Strings.ServiceControlTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                MessageBox.Show(String.Format(Strings.ServiceInvalidStateForOp, Service.DisplayName, Service.Status), Strings.ServiceControlTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void scanNowToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            SyncNow();
        }

        /// <summary>
        /// Sets the status text and which of Start, Stop and Restart are enabled. A Disabled start
        /// mode, read through WMI, takes precedence over the run state. Running enables only Stop
        /// and Restart, Stopped enables only Start, and any other state, pending or paused, enables
        /// all three.
        /// </summary>
        private void SetupServiceToolstripState()
        {
            try
            {

                Service.Refresh();
                itemStatus.Text = String.Format(Strings.ServiceStatus, Service.Status);

                // The WMI query matches on the display name, separately from the service name used
                // for the controller; a null result skips the Disabled check.
                Tallavel.Agent.Service.Os.Windows.Wmi.Service svc = Tallavel.Agent.Service.Os.Windows.Wmi.Service.GetOne(@"DisplayName = 'Tallavel Agent'");
                // StartMode is compared as text with the enum name Disabled.
                if (svc != null && (svc.StartMode == System.ServiceProcess.ServiceStartMode.Disabled.ToString()))
                {
                    itemStatus.Text = System.ServiceProcess.ServiceStartMode.Disabled.ToString();
                    startToolStripMenuItem.Enabled = false;
                    stopToolStripMenuItem.Enabled = false;
                    restartToolStripMenuItem.Enabled = false;

                }
                else if (Service.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    startToolStripMenuItem.Enabled = false;
                    stopToolStripMenuItem.Enabled = true;
                    restartToolStripMenuItem.Enabled = true;
                }
                else if (Service.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                {
                    startToolStripMenuItem.Enabled = true;
                    stopToolStripMenuItem.Enabled = false;
                    restartToolStripMenuItem.Enabled = false;
                }
                else
                {
                    startToolStripMenuItem.Enabled = true;
                    stopToolStripMenuItem.Enabled = true;
                    restartToolStripMenuItem.Enabled = true;
                }
            }
            catch (InvalidOperationException ex)
            {
                // ServiceController throws InvalidOperationException when the service cannot be
                // found or queried; the menu items keep their previous enabled states.
                MessageBox.Show(String.Format(Strings.ServiceError, Service.DisplayName, ex.Message), Strings.ServiceControlTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sends the SyncRequest code to the service as a custom control command. Windows accepts
        /// custom codes only in the range 128 to 255, and the call throws if the service is not
        /// running, which shows the error box.
        /// </summary>
        private void SyncNow()
        {
            try
            {
                _log.DebugFormat("Sending Sync Now message to {0}", Service.DisplayName);

                Service.ExecuteCommand((int)Tallavel.Agent.Service.Commands.CommandType.SyncRequest);
            }
            catch (Exception ex)
            {
                MessageBox.Show(String.Format(Strings.ServiceError, Service.DisplayName, ex.Message), Strings.ConfigTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Stops a running service, waits up to ten seconds for Stopped, then starts it. From
        /// Stopped it only starts the service; from other states Start can throw, which shows the
        /// error box. Success is reported once Start returns, not once the service is running.
        /// </summary>
        private void restartToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            Service.Refresh();
            
            try
            {
                if (Service.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    Service.Stop();
                    // Stop returns without waiting for Stopped. A service not stopped within ten
                    // seconds falls into the catch below.
                    Service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                }

                Service.Start();

                MessageBox.Show(String.Format(Strings.ServiceRestarted, Service.DisplayName), Strings.ServiceControlTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(String.Format(Strings.ServiceError, Service.DisplayName, ex.Message), Strings.ServiceControlTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Static so that Main can subscribe it before Application.Run. It only logs; after an
        /// unhandled exception the runtime still ends the process.
        /// </summary>
        public static void LastResortHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            _log.ErrorFormat("unhandled exception: {0}", e);
        }

        private void openHelpDeskToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            OpenTrayUrl();
        }

        /// <summary>
        /// Passes the URI text to Process.Start, which hands it to the registered handler for its
        /// scheme, usually the default browser.
        /// </summary>
        private void OpenTrayUrl()
        {
            _log.DebugFormat("Launching URI {0}", _trayClickUri);
            System.Diagnostics.Process.Start(_trayClickUri.ToString());
        }

        /// <summary>
        /// Privilege is checked again even though the menu is otherwise hidden; each click opens a
        /// new modeless ConfigPanel.
        /// </summary>
        private void configurationToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            if (Tallavel.Agent.Common.Security.Util.IsProcessPrivileged)
            {
                ConfigPanel config = new ConfigPanel();
                config.Show();
            }
        }

        private void serviceToolStripMenuItem_DropDownOpening(Object sender, EventArgs e)
        {
            SetupServiceToolstripState();
        }

        /// <summary>
        /// Enables Scan Now only while the service is running; if reading Status throws, the empty
        /// catch leaves the item's previous state.
        /// </summary>
        private void administrationToolStripMenuItem_DropDownOpening(Object sender, EventArgs e)
        {
            Service.Refresh();
            try
            {
                scanNowToolStripMenuItem.Enabled = Service.Status == System.ServiceProcess.ServiceControllerStatus.Running;
            }
            catch { }
        }

        /// <summary>
        /// Also refreshes the double-click target, since OpenTrayUrl reads the same field.
        /// </summary>
        private void contextMenu_Opening(Object sender, System.ComponentModel.CancelEventArgs e)
        {
            SetupTrayClick(); //dynamically determine the label/link to use
        }
    }
}
