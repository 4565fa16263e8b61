/*
 * Tests the tray form in-process and the installed tray program as separate processes. The
 * in-process tests build a Tray and reach its private fields and event handlers by reflection.
 * They change the service record or the config file, raise the handler that refreshes the menu,
 * then check item text and state. Message boxes and dialogs are read and closed through
 * Application.OpenForms. Tests that edit the config file restore its text in a finally block, and
 * process tests work on a fresh copy of the install folder and kill any tray left running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Tallavel.Agent.Service;
using Tallavel.Agent.Tray;
using Xunit;

namespace Tallavel.Tests
{
    /// <summary>
    /// The tray as AgentTray starts it, its menu items, and its installer.
    /// </summary>
    public class TrayTests : HostTest, IDisposable
    {
        private Tray _tray;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with the service
        /// recorded as Auto and Running.
        /// </summary>
        public TrayTests()
        {
            RegisterService("TallavelAgent", "Tallavel Agent", "Auto", "Running");
        }

        /// <summary>
        /// Mono's NotifyIcon does not join the designer's container, so disposing the form leaves the icon,
        /// whose finalizer then fails once the display connection is gone.
        /// </summary>
        public void Dispose()
        {
            // Tests that never start a tray have nothing to release.
            if (_tray == null)
                return;
            Field<NotifyIcon>(_tray, "agentIcon").Dispose();
            _tray.Dispose();
        }

        private Tray StartTray()
        {
            // Keeping the tray in a field lets Dispose release it even when the test fails.
            return _tray = new Tray();
        }

        [Fact]
        public void StartShowsTheIconAndMenuWithAdministrationForAPrivilegedUser()
        {
            var tray = StartTray();
            var menu = Field<ContextMenuStrip>(tray, "contextMenu");
            // The empty texts are the menu separators.
            Assert.Equal(new[] { "Open HelpDesk", "", "Administration", "About", "", "Exit" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
            Assert.True(Item(tray, "administrationToolStripMenuItem").Available);
            Assert.Same(menu, Field<NotifyIcon>(tray, "agentIcon").ContextMenuStrip);
            // With no custom icon, the default icon is 16 pixels wide. The log file sits in a log
            // folder under the install directory.
            Assert.Equal(16, Field<NotifyIcon>(tray, "agentIcon").Icon.Width);
            Assert.Equal(Path.Combine(Config.InstallDirectory, "log"), Tray.LogFile.DirectoryName);
        }

        [Fact]
        public void ASecondStartExitsWhileTheTrayRuns()
        {
            var install = InstallCopy();
            try
            {
                // Reading the first line waits until the first instance reports that no other copy
                // is running, so the second instance starts only after the first is up. ReadToEnd
                // then waits for the second instance to close its output.
                var first = Run(install, Path.Combine(install, "Tallavel Agent App"));
                Assert.StartsWith("Didn't find any other running processes", first.StandardOutput.ReadLine());
                var second = Run(install, Path.Combine(install, "Tallavel Agent App"));
                Assert.StartsWith("Found another running processes named Tallavel Agent App", second.StandardOutput.ReadToEnd());
                second.WaitForExit();
                // Unix keeps only the low byte of an exit code, so -1 appears as 255; both sides
                // are masked to compare that same byte.
                Assert.Equal(-1 & 0xFF, second.ExitCode & 0xFF);
                Assert.False(first.HasExited);
            }
            finally
            {
                // The first instance keeps running, so it is killed even when an assertion fails.
                KillTrays();
            }
        }

        [Fact]
        public void ANewerCustomIconReplacesTheIcon()
        {
            // The icon file goes into the real install directory, so it is deleted in the finally
            // block to leave later tests with the default icon.
            var custom = Path.Combine(Config.InstallDirectory, "agent_custom.ico");
            WriteIcon(custom, 24);
            try
            {
                var tray = StartTray();
                tray.Show();
                var icon = Field<NotifyIcon>(tray, "agentIcon");
                Assert.Equal(24, icon.Icon.Width);

                WriteIcon(custom, 32);
                // Rewriting the file changes its size to 32, and moving its write time a minute
                // ahead makes it newer than the icon already loaded. The timer is fired at once
                // instead of after its period, and DoEvents pumps the message loop while waiting
                // so the icon change can take effect.
                File.SetLastWriteTimeUtc(custom, DateTime.UtcNow.AddMinutes(1));
                Field<System.Threading.Timer>(tray, "_iconTimer").Change(TimeSpan.Zero, TimeSpan.FromMinutes(5));
                WaitFor(() =>
                {
                    Application.DoEvents();
                    return icon.Icon.Width == 32;
                });
            }
            finally
            {
                File.Delete(custom);
            }
        }

        [Fact]
        public void HelpDeskLinkAndLabelFollowTheSettingsWhenTheMenuOpens()
        {
            // The config file text is saved here and written back in the finally block, because
            // this test edits the real settings.
            var settings = File.ReadAllText(Config.ConfigFile);
            try
            {
                var tray = StartTray();
                var helpDesk = Item(tray, "openHelpDeskToolStripMenuItem");
                Assert.Equal("Open HelpDesk", helpDesk.Text);
                Assert.Equal(new Uri("https://localhost:443/helpdesk"), Field<Uri>(tray, "_trayClickUri"));

                Config.WriteConfigValues(new Dictionary<string, string> { { "TrayClickLabel", "Support" }, { "TrayClickUrl", "support.example.com/desk" } });
                Raise(tray, "contextMenu_Opening", new System.ComponentModel.CancelEventArgs());
                Assert.Equal("Support", helpDesk.Text);
                Assert.Equal(new Uri("http://support.example.com/desk"), Field<Uri>(tray, "_trayClickUri"));

                // A link that is only a bare scheme counts as unusable, so both the label and the
                // link fall back to their defaults even though a label was set.
                Config.WriteConfigValues(new Dictionary<string, string> { { "TrayClickLabel", "Help" }, { "TrayClickUrl", "http://" } });
                Raise(tray, "contextMenu_Opening", new System.ComponentModel.CancelEventArgs());
                Assert.Equal("Open HelpDesk", helpDesk.Text);
                Assert.Equal(new Uri("https://localhost:443/helpdesk"), Field<Uri>(tray, "_trayClickUri"));
            }
            finally
            {
                File.WriteAllText(Config.ConfigFile, settings);
            }
        }

        [Fact]
        public void ServiceItemsFollowTheServiceStateAndADisabledStartMode()
        {
            var tray = StartTray();
            // Each array lists start, stop and restart. Running enables stop and restart, Stopped
            // enables only start, StopPending enables all three, and a Disabled start mode enables
            // none while the status item reads Disabled.
            Assert.Equal(new[] { false, true, true }, ServiceItemsEnabled(tray));
            RegisterService("TallavelAgent", "Tallavel Agent", "Auto", "Stopped");
            Assert.Equal(new[] { true, false, false }, ServiceItemsEnabled(tray));
            RegisterService("TallavelAgent", "Tallavel Agent", "Auto", "StopPending");
            Assert.Equal(new[] { true, true, true }, ServiceItemsEnabled(tray));
            RegisterService("TallavelAgent", "Tallavel Agent", "Disabled", "Stopped");
            Assert.Equal(new[] { false, false, false }, ServiceItemsEnabled(tray));
            Assert.Equal("Disabled", Item(tray, "itemStatus").Text);
            RegisterService("TallavelAgent", "Tallavel Agent", "Auto", "Running");
            Assert.Equal(new[] { false, true, true }, ServiceItemsEnabled(tray));
            Assert.Equal("Status: Running", Item(tray, "itemStatus").Text);
        }

        [Fact]
        public void ServiceStartStopAndRestartEachSayWhatHappened()
        {
            var tray = StartTray();
            // Raising the drop-down handler first refreshes the items from the Running record
            // before stop is clicked.
            ServiceItemsEnabled(tray);
            Assert.Equal("Tallavel Agent has been stopped.", ClickAndCloseMessage(Item(tray, "stopToolStripMenuItem")));
            Assert.Contains("State=Stopped", ServiceRecord("TallavelAgent"));

            // With a Disabled start mode, starting fails and the error text is shown. After the
            // mode is reset, start and restart succeed and the record reads Running. Stopping a
            // service that is already stopped reports its status instead of acting.
            RegisterService("TallavelAgent", "Tallavel Agent", "Disabled", "Stopped");
            Assert.StartsWith("An error occurred controlling Tallavel Agent: ", ClickAndCloseMessage(Item(tray, "startToolStripMenuItem")));
            RegisterService("TallavelAgent", "Tallavel Agent", "Auto", "Stopped");
            Assert.Equal("Tallavel Agent has been started.", ClickAndCloseMessage(Item(tray, "startToolStripMenuItem")));
            Assert.Contains("State=Running", ServiceRecord("TallavelAgent"));
            Assert.Equal("Tallavel Agent has been restarted.", ClickAndCloseMessage(Item(tray, "restartToolStripMenuItem")));
            Assert.Contains("State=Running", ServiceRecord("TallavelAgent"));

            RegisterService("TallavelAgent", "Tallavel Agent", "Auto", "Stopped");
            Assert.Equal("Tallavel Agent cannot do this while its status is Stopped.", ClickAndCloseMessage(Item(tray, "stopToolStripMenuItem")));
        }

        [Fact]
        public void ScanNowSendsTheSyncRequestWhileTheServiceRuns()
        {
            var tray = StartTray();
            var scanNow = Item(tray, "scanNowToolStripMenuItem");
            // The administration drop-down sets Scan now's Enabled state, and clicking the item
            // while the service runs writes a command into the service record.
            Raise(tray, "administrationToolStripMenuItem_DropDownOpening", EventArgs.Empty);
            Assert.True(scanNow.Enabled);
            scanNow.PerformClick();
            Assert.Contains("Commands=128", ServiceRecord("TallavelAgent"));

            // Once the record says Stopped, reopening the drop-down disables the item.
            RegisterService("TallavelAgent", "Tallavel Agent", "Auto", "Stopped");
            Raise(tray, "administrationToolStripMenuItem_DropDownOpening", EventArgs.Empty);
            Assert.False(scanNow.Enabled);
        }

        [Fact]
        public void AboutShowsTheProductVersionAndCopyright()
        {
            var tray = StartTray();
            Item(tray, "aboutToolStripMenuItem").PerformClick();
            // The dialog is found among the open forms, its controls are checked in order, and
            // clicking its accept button must close it.
            var about = Application.OpenForms.OfType<About>().Single();
            Assert.Equal(new[] { "Tallavel Agent", "Version 1.0.0.0", "Copyright © Tallavel. All rights reserved.", "OK" },
                         about.Controls.Cast<Control>().Select(c => c.Text));
            ((Button)about.AcceptButton).PerformClick();
            Assert.Empty(Application.OpenForms.OfType<About>());
        }

        [Fact]
        public void ConfigurationSavesCompleteSettingsAndRejectsALabelWithoutALink()
        {
            // The config file text is kept so the finally block can restore it.
            var settings = File.ReadAllText(Config.ConfigFile);
            try
            {
                var tray = StartTray();
                Item(tray, "configurationToolStripMenuItem").PerformClick();
                using (var panel = Application.OpenForms.OfType<ConfigPanel>().Single())
                {
                    Assert.Equal("localhost", Field<TextBox>(panel, "serverTextBox").Text);
                    // Each failed save leaves its message in the status label: for a port above
                    // 65535, for a label without a link, and for a blank server. The rejected
                    // label is not written, as the null from ReadConfigValue shows.
                    Field<TextBox>(panel, "httpsPortTextBox").Text = "70000";
                    Assert.Equal("The HTTPS port must be a number from 1 to 65535.", Save(panel));
                    Field<TextBox>(panel, "httpsPortTextBox").Text = "8443";
                    Field<TextBox>(panel, "trayClickLabelTextBox").Text = "Support";
                    Assert.Equal("A HelpDesk menu label needs a HelpDesk link.", Save(panel));
                    Assert.Null(Config.ReadConfigValue("TrayClickLabel"));
                    Field<TextBox>(panel, "serverTextBox").Text = " ";
                    Assert.Equal("The server and the HTTPS port must not be empty.", Save(panel));

                    // With server, port, label and link all set, the save succeeds and BaseUri
                    // combines the server and port under https.
                    Field<TextBox>(panel, "serverTextBox").Text = "agent.example.com";
                    Field<TextBox>(panel, "trayClickUrlTextBox").Text = "https://support.example.com";
                    Assert.Equal("The agent configuration has been updated.", Save(panel));
                    Assert.Equal(new Uri("https://agent.example.com:8443"), Config.BaseUri);
                    Assert.Equal("Support", Config.ReadConfigValue("TrayClickLabel"));
                }
            }
            finally
            {
                File.WriteAllText(Config.ConfigFile, settings);
            }
        }

        [Fact]
        public void InstallerCommitStartsTheTrayAndUninstallEmptiesTheFolder()
        {
            var install = InstallCopy();
            try
            {
                // installutil runs in the copied folder under mono. Its install is expected to
                // start the tray, which shows in the tray's log file appearing and in a process
                // with its name.
                var installUtil = Run(install, "mono", "/usr/lib/mono/4.5/installutil.exe \"Tallavel Agent App.exe\"");
                Assert.True(installUtil.WaitForExit(60000));
                Assert.Equal(0, installUtil.ExitCode);
                WaitFor(() => File.Exists(Path.Combine(install, "log", "Tallavel Agent App.log")));
                Assert.NotEmpty(Process.GetProcessesByName("Tallavel Agent App"));
            }
            finally
            {
                // Kills the tray that the install started, even when an assertion fails.
                KillTrays();
            }

            // Uninstall runs in a separate domain whose base is the copy, so the installer type
            // loads from the copied assembly. Unloading the domain afterwards removes that
            // assembly from this process, and the folder is then expected to be empty.
            var domain = AppDomain.CreateDomain("uninstall", null, new AppDomainSetup { ApplicationBase = install });
            try
            {
                var installer = (Installer)domain.CreateInstanceFromAndUnwrap(Path.Combine(install, "Tallavel Agent App.exe"), typeof(TrayInstaller).FullName);
                installer.Uninstall(new Hashtable());
            }
            finally
            {
                AppDomain.Unload(domain);
            }
            Assert.Empty(Directory.GetFileSystemEntries(install));
        }

        private static T Field<T>(object owner, string name)
        {
            // Only fields declared on the runtime type are found, because private fields of base
            // classes are not returned. A wrong name makes GetField return null, and the call then
            // throws NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        private static ToolStripMenuItem Item(Tray tray, string name)
        {
            return Field<ToolStripMenuItem>(tray, name);
        }

        private static void Raise(object owner, string handler, EventArgs args)
        {
            // Calls a private handler directly, with the owner as sender, as if its event had
            // fired.
            owner.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, new object[] { owner, args });
        }

        private static bool[] ServiceItemsEnabled(Tray tray)
        {
            // The drop-down handler must run first so the items reflect the current service
            // record. The result is ordered start, stop, restart.
            Raise(tray, "serviceToolStripMenuItem_DropDownOpening", EventArgs.Empty);
            return new[] { "startToolStripMenuItem", "stopToolStripMenuItem", "restartToolStripMenuItem" }.Select(n => Item(tray, n).Enabled).ToArray();
        }

        private static string Save(ConfigPanel panel)
        {
            ((Button)panel.AcceptButton).PerformClick();
            // The panel reports each outcome in its status label, so the text read right after the
            // click is the result of that save.
            return Field<Label>(panel, "statusLabel").Text;
        }

        /// <summary>
        /// Clicks the item and closes the message box it shows; returns the message (Mono's message box form).
        /// </summary>
        private static string ClickAndCloseMessage(ToolStripMenuItem item)
        {
            // PerformClick blocks while the modal message box runs its own message loop. The
            // Windows Forms timer ticks on that loop every 100 ms, finds Mono's message box form,
            // reads its private text field and closes it, which lets the click return. If no box
            // appears, null is returned.
            string message = null;
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    if (box == null)
                        return;
                    message = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    box.Close();
                };
                timer.Start();
                item.PerformClick();
            }
            return message;
        }
    }
}
