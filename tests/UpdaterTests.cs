/*
 * Tests run the updater under mono against a copy of the install folder, with a fake service and
 * registry entries set up by the constructor. One test stages an upgrade folder and checks that
 * installed files are replaced, new files are skipped, both registry versions change, the msi is
 * removed and the service and tray restart. The other runs with no upgrade folder and checks that
 * nothing changes.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Tallavel.Common;
using Xunit;

namespace Tallavel.Tests
{
    /// <summary>
    /// The updater as a person runs it (README), on a copy of the install folder.
    /// </summary>
    public class UpdaterTests : HostTest
    {
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{5a1b-updater-test}";
        private const string InstallProperties = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\5a1bupdatertest\InstallProperties";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with the service Running
        /// and both DisplayVersion values at 0.9.
        /// </summary>
        public UpdaterTests()
        {
            RegisterService("TallavelAgent", "Tallavel Agent", "Auto", "Running");
            SetRegistryValue(Uninstall, "DisplayName", "Tallavel Agent");
            SetRegistryValue(Uninstall, "DisplayVersion", "0.9");
            SetRegistryValue(@"SOFTWARE\Classes\Installer\Products\5a1bupdatertest", "ProductName", "Tallavel Agent");
            SetRegistryValue(InstallProperties, "DisplayName", "Tallavel Agent");
            SetRegistryValue(InstallProperties, "DisplayVersion", "0.9");
        }

        [Fact]
        public void UpdateCopiesInstalledFilesRecordsTheVersionAndRestartsServiceAndTray()
        {
            var install = InstallCopy();
            var settings = Path.Combine(install, "updater", "Tallavel.Agent.Updater.exe.config");
            // If the exact PauseSeconds text of 10 is not found, Replace leaves the config
            // unchanged.
            File.WriteAllText(settings, File.ReadAllText(settings).Replace("\"PauseSeconds\" value=\"10\"", "\"PauseSeconds\" value=\"0\""));
            var upgrade = Directory.CreateDirectory(Path.Combine(install, "upgrade", "ProgramFiles", "Tallavel", "Agent")).FullName;
            // The icon size identifies which file ends up installed: a 32-pixel icon is 32*32*4 +
            // 128 + 62 = 4286 bytes, and a 16-pixel one is 16*16*4 + 64 + 62 = 1150 bytes.
            WriteIcon(Path.Combine(upgrade, "agent.ico"), 32);
            File.Copy(Path.Combine(install, "Tallavel.Agent.Common.dll"), Path.Combine(upgrade, "Tallavel.Agent.Common.dll"));
            // This file has no counterpart in the install folder, and the assertion below expects
            // it not to be copied.
            File.WriteAllText(Path.Combine(upgrade, "not-installed.txt"), "new");
            File.WriteAllText(Path.Combine(Root, "Tallavel Agent.msi"), "msi");
            try
            {
                var tray = Run(install, Path.Combine(install, "Tallavel Agent App"));
                // Reading one line blocks until the tray has written output, so the tray is
                // running before the updater starts.
                tray.StandardOutput.ReadLine();

                var updater = Run(install, "mono", "updater/Tallavel.Agent.Updater.exe");
                Assert.True(updater.WaitForExit(60000));

                Assert.Equal(32 * 32 * 4 + 128 + 62, new FileInfo(Path.Combine(install, "agent.ico")).Length);
                Assert.False(File.Exists(Path.Combine(install, "not-installed.txt")));
                Assert.False(Directory.Exists(Path.Combine(install, "upgrade")));
                Assert.Equal("1.0.0.0", RegistryUtil.GetValues(Uninstall)["DisplayVersion"]);
                Assert.Equal("1.0.0.0", RegistryUtil.GetValues(InstallProperties)["DisplayVersion"]);
                Assert.False(File.Exists(Path.Combine(Root, "Tallavel Agent.msi")));

                var log = File.ReadAllText(Path.Combine(install, "log", "update.log"));
                Assert.Contains("stopped service TallavelAgent", log);
                Assert.Contains("restarted service TallavelAgent", log);
                Assert.Contains("State=Running", ServiceRecord("TallavelAgent"));
                // The original tray has to exit, and a tray process with a different Id has to
                // appear.
                Assert.True(tray.WaitForExit(5000));
                WaitFor(() => Process.GetProcessesByName("Tallavel Agent App").Any(p => p.Id != tray.Id));
            }
            finally
            {
                // Runs even when an assertion fails, so the restarted tray does not outlive the
                // test.
                KillTrays();
            }
        }

        [Fact]
        public void AMissingUpgradeFolderIsLoggedAndNothingIsTouched()
        {
            var install = InstallCopy();
            var updater = Run(install, "mono", "updater/Tallavel.Agent.Updater.exe");
            Assert.True(updater.WaitForExit(60000));

            Assert.Contains("does not exist", File.ReadAllText(Path.Combine(install, "log", "update.log")));
            Assert.Equal("0.9", RegistryUtil.GetValues(Uninstall)["DisplayVersion"]);
            Assert.Contains("State=Running", ServiceRecord("TallavelAgent"));
            // The 1150-byte size shows that the 16-pixel icon was left in place.
            Assert.Equal(16 * 16 * 4 + 64 + 62, new FileInfo(Path.Combine(install, "agent.ico")).Length);
        }
    }
}
