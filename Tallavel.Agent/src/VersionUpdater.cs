/*
 * Updates an installed agent in place from an already extracted upgrade folder. Main reads its
 * settings, waits, stops the configured processes and then the services, and calls Upgrade to copy
 * the new files over the install directory. If a versioned Tallavel binary was copied, the version
 * is written into the uninstall and installer registry entries. Two pieces of static state link
 * the steps: StopProcess fills _processToUser for StartProcess, and CopyDirectoryContents sets
 * _newVersion, which gates the registry step. Services and then processes are restarted in a
 * finally block. After that a leftover MSI in the temp folder is deleted.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;
using log4net.Config;
using Tallavel.Agent.Common;
using Microsoft.Win32;

namespace Tallavel.Agent
{
    /// <summary>
    /// All state is static, so the class supports one upgrade run per process, driven from Main.
    /// </summary>
    public class VersionUpdater
    {
        private static ILog _log;
        private static int _sleepSeconds;
        private static DirectoryInfo _upgradeDir;
        private static string[] _processNames;
        private static string[] _serviceNames;
        /// <summary>
        /// Keyed by Process.ProcessName as returned from ProcessUtil.StopProcess; if several
        /// instances share a name, the last identity stored wins.
        /// </summary>
        private static Dictionary<string, WindowsIdentity> _processToUser = new Dictionary<string, WindowsIdentity>();
        /// <summary>
        /// Stays null unless CopyDirectoryContents copies a Tallavel exe or dll that has a file
        /// version; while null, Main skips both registry updates.
        /// </summary>
        private static Version _newVersion;

        #region Main entry point

        private static void Main(string[] args)
        {
            InitLog();

            string upgradeDir = ConfigurationManager.AppSettings["UpgradeDirectory"];
            // The configured value is resolved against ProjectDirectory, the parent of the
            // executable's folder; if the value is rooted, Path.Combine returns it unchanged.
            _upgradeDir = new DirectoryInfo(Path.Combine(ProjectDirectory, upgradeDir));

            if (!_upgradeDir.Exists)
            {
                _log.ErrorFormat("upgrade directory {0} does not exist", _upgradeDir);
                return;
            }

            string processNames = ConfigurationManager.AppSettings["Processes"];
            string serviceNames = ConfigurationManager.AppSettings["Services"];
            // Split does not trim, so "Agent, Tray" yields "Agent" and " Tray" with a leading
            // space.
            _processNames = !string.IsNullOrEmpty(processNames) ? processNames.Split(',') : new string[0];
            _serviceNames = !string.IsNullOrEmpty(serviceNames) ? serviceNames.Split(',') : new string[0];

            string sleepSeconds = ConfigurationManager.AppSettings["PauseSeconds"];
            // Defaults to 10, giving a 10000 ms pause; a non-numeric value throws here, before
            // anything has been stopped.
            _sleepSeconds = string.IsNullOrEmpty(sleepSeconds) ? 10 : Convert.ToInt32(sleepSeconds);

            _log.DebugFormat("starting Tallavel agent updater");

            // wait for process to exit
            Thread.Sleep(_sleepSeconds*1000);

            // stop processes, make note of their identity
            foreach (string processName in _processNames)
                StopProcess(processName);

            // Services are stopped after processes and restarted after the copy and registry
            // update; the processes are restarted after the services.
            foreach (string serviceName in _serviceNames)
                ProcessUtil.StopService(serviceName);

            // Exceptions from Upgrade or UpdateVersionInRegistry still leave Main after the
            // finally block, so the MSI cleanup below only runs on success.
            try
            {
                // perform the upgrade
                Upgrade();

                // If a new version was found, update the registry
                if (_newVersion != null)
                {
                    UpdateVersionInRegistry("Tallavel Agent", _newVersion);
                    UpdateWin32ProductInRegistry("Tallavel Agent", _newVersion);
                }
            }
            finally
            {
                // restart services, also when the upgrade failed
                foreach (string serviceName in _serviceNames)
                    ProcessUtil.StartService(serviceName);

                // restart processes, as the users they ran as
                foreach (string processName in _processNames)
                    StartProcess(processName);
            }

            string tempDir = Path.GetTempPath();
            string msiFile = Path.Combine(tempDir, "Tallavel Agent.msi");

            if (File.Exists(msiFile))
            {
                _log.DebugFormat("deleting MSI file {0}", msiFile);
                // Only IOException is tolerated here; a failed delete is logged as a warning and
                // the run still reports completion.
                try
                {
                    File.Delete(msiFile);
                }
                catch (IOException ex)
                {
                    _log.WarnFormat("Failed to delete MSI file {0}: {1}", msiFile, ex);
                }
            }

            _log.DebugFormat("upgrade complete");
        }

        #endregion

        #region File helpers

        /// <summary>
        /// The LogDir and LogName properties are set before XmlConfigurator.Configure, so they
        /// already exist when the appenders are built from the application config.
        /// </summary>
        internal static void InitLog()
        {
            GlobalContext.Properties["LogDir"] = Path.Combine(ProjectDirectory, "log");
            GlobalContext.Properties["LogName"] = "update.log";
            XmlConfigurator.Configure();

            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        private static string ProjectDirectory
        {
            // The result is not normalized. For an executable in C:\Agent\bin, it returns
            // "C:\Agent\bin\..".
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\.."; }
        }

        /// <summary>
        /// ProcessUtil.StopProcess returns each process it stopped together with its identity;
        /// these are recorded so the restart can use the same user.
        /// </summary>
        internal static void StopProcess(string processName)
        {
            Dictionary<Process, WindowsIdentity> identities = ProcessUtil.StopProcess(processName);
            foreach (Process process in identities.Keys)
                _processToUser[process.ProcessName] = identities[process];
        }

        internal static void StartProcess(string processName)
        {
            // The lookup uses the configured name, so the stored identity is used only when that
            // name equals the ProcessName recorded at stop time. Otherwise the process is started
            // without an identity.
            if (_processToUser.ContainsKey(processName))
            {
                WindowsIdentity identity = _processToUser[processName];
                ProcessUtil.StartProcess(processName, ProjectDirectory, identity);
            }
            else
            {
                ProcessUtil.StartProcess(processName, ProjectDirectory);
            }
        }

        /// <summary>
        /// Copies the files and then removes the sources; any _newVersion found during the copy is
        /// left for Main to act on.
        /// </summary>
        internal static void Upgrade()
        {
            // the real files are contained in the ProgramFiles folder
            string extractedFiles = Path.Combine(_upgradeDir.FullName, @"ProgramFiles\Tallavel\Agent");
            DirectoryInfo info = new DirectoryInfo(extractedFiles);
            // The ProgramFiles\Tallavel\Agent subtree is used when it exists; otherwise the whole
            // upgrade folder is treated as the file tree.
            DirectoryInfo extractedDir = info.Exists ? info : _upgradeDir;
            _log.DebugFormat("copying updated files from extracted directory {0} to {1}", extractedDir, ProjectDirectory);

            // then update all files by copying them into this directory
            CopyDirectoryContents(extractedDir, new DirectoryInfo(ProjectDirectory));

            // remove the extracted and upgrade directories
            try 
            {
                _log.DebugFormat("Deleting extracted directory {0}", extractedDir);
                // Only IOException is swallowed; other failures, such as access denied, escape
                // Upgrade and skip the registry step; Main still restarts the services.
                Directory.Delete(extractedDir.FullName, true);
                _log.DebugFormat("Deleting directory {0}", _upgradeDir.FullName);
                // When extractedDir is the upgrade folder itself, it is already gone by this
                // point. The resulting DirectoryNotFoundException derives from IOException, so it
                // is swallowed below.
                Directory.Delete(_upgradeDir.FullName, true);
            }
            catch (IOException)
            {
                // ignore I/O failures
            }

            _log.Debug("finished upgrading files");
        }

        /// <summary>
        /// Recurses depth-first, handling every subdirectory before the files at the current level.
        /// CreateSubdirectory makes any target folder that does not exist yet.
        /// </summary>
        private static void CopyDirectoryContents(DirectoryInfo source, DirectoryInfo target)
        {
            // IsMatch tests the whole target path case-insensitively, not just the extension, so
            // the letters anywhere in the path count.
            Regex isExeOrDll = new Regex("(exe|dll)", RegexOptions.IgnoreCase);

            // recurse through directories
            foreach (var dir in source.GetDirectories())
                CopyDirectoryContents(dir, target.CreateSubdirectory(dir.Name));

            // copy all files, overwriting existing ones
            foreach (var file in source.GetFiles())
            {
                try
                {
                    string newPath = Path.Combine(target.FullName, file.Name);
                    // GetVersionInfo throws FileNotFoundException when the target is absent. Such
                    // files are never copied, so only files already present in the install are
                    // replaced.
                    FileVersionInfo existingVersion = FileVersionInfo.GetVersionInfo(newPath);
                    _log.DebugFormat("Copying file {0} to {1}", file.Name, newPath);
                    file.CopyTo(newPath, true);
                    // Re-reading after the copy gives the new file's version, which is compared
                    // with the pre-copy value in the log.
                    FileVersionInfo updatedVersion = FileVersionInfo.GetVersionInfo(newPath);
                    if (updatedVersion.FileVersion != null && isExeOrDll.IsMatch(newPath))
                    {
                        _log.DebugFormat("updated file {0} version {1} to version {2}", file.Name, existingVersion.FileVersion, updatedVersion.FileVersion);
                        // The first qualifying file found in traversal order sets the version. A
                        // FileVersion that Version cannot parse throws into the general catch,
                        // after the copy has already succeeded.
                        if (_newVersion == null && file.Name.Contains("Tallavel"))
                            _newVersion = new Version(updatedVersion.FileVersion);
                    }
                    else
                    {
                        _log.DebugFormat("updated file {0}", file.Name);
                    }
                }
                catch (FileNotFoundException e)
                {
                    _log.DebugFormat("Not updating file {0}, doesn't exist in current environment", e.FileName);
                }
                catch (Exception ex)
                {
                    // exception is caught so re-copying compressed folder is not prevented
                    _log.ErrorFormat("failed to update file {0}: {1}", file.Name, ex);
                }
            }
        }
        #endregion

        #region Registry helpers

        /// <summary>
        /// Finds the installer product whose ProductName equals displayName, then rewrites
        /// DisplayVersion under that product's InstallProperties for the LocalSystem user data.
        /// Every failure is logged and swallowed.
        /// </summary>
        internal static void UpdateWin32ProductInRegistry(string displayName, Version version)
        {
            try
            {
                // IntPtr.Size is 8 only in a 64-bit process, which decides which registry view the
                // HKLM paths below open.
                _log.InfoFormat("platform 64 bit? {0}", IntPtr.Size == 8);

                // Find the GUID subkey for agent application under: HKLM \ SOFTWARE\Classes\Installer\Products\
                string subKeyName = null;
                using (RegistryKey installerProductsKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\Products"))
                {
                    if (installerProductsKey == null)
                    {
                        _log.InfoFormat("Failed to find Win32_Product key in registry");
                        return;
                    }

                    foreach (string productSubKeyName in installerProductsKey.GetSubKeyNames())
                    {
                        // The subkey is opened writable although it is only read; if that throws,
                        // the exception ends the whole search in the outer catch.
                        using (var subKey = installerProductsKey.OpenSubKey(productSubKeyName, true))
                        {
                            if (subKey == null)
                                continue;

                            if (displayName == (string)subKey.GetValue("ProductName"))
                            {
                                subKeyName = productSubKeyName;
                                break;
                            }
                        }
                    }
                }

                if (subKeyName == null)
                {
                    _log.InfoFormat("Failed to match Win32_Product key for agent in registry");
                    return;
                }

                // Update the registry Win32_Product node that WMI reads
                {
                    // The product subkey name found above is reused verbatim as the key name under
                    // S-1-5-18, the LocalSystem SID.
                    string regPath = string.Format(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\{0}\InstallProperties", subKeyName);
                    using (var key = Registry.LocalMachine.OpenSubKey(regPath, true))
                    {
                        // The version is written only if this key's DisplayName also equals
                        // displayName; otherwise nothing is written and nothing is logged.
                        if (key != null && displayName == (string)key.GetValue("DisplayName"))
                        {
                            string existingVersion = (string)key.GetValue("DisplayVersion");
                            _log.InfoFormat("Updating registry version from {0} to {1}", existingVersion, version);
                            key.SetValue("DisplayVersion", version.ToString());
                            _log.DebugFormat("updated key {0}, value 'DisplayVersion' to {1}", regPath, version);
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.WarnFormat("caught exception while updating Win32_Product version:{0}", ex);
            }
        }

        /// <summary>
        /// Searches the native Uninstall key first and then the Wow6432Node one, and updates only
        /// the first entry whose DisplayName matches. There is no catch, so registry exceptions
        /// propagate to Main.
        /// </summary>
        internal static void UpdateVersionInRegistry(string displayName, Version version)
        {
            List<string> registryPaths = new List<string>
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\",
                @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\"
            };

            // Look for an "Value" (ex: "Tallavel Agent") at "Key" (ex: SOFTWARE\...\Uninstall) and replace the version number value (registry key value) with newVersion.
            // Effectively this updates the "Tallavel Agent 8.0.1" entry to the new version.

            foreach (var subKeyPath in registryPaths)
            {
                using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(subKeyPath))
                {
                    if (uninstallKey == null)
                        continue;

                    string[] subKeyNames = uninstallKey.GetSubKeyNames();
                    // An Uninstall key with no subkeys is skipped, and the search moves on to the
                    // next path.
                    if (subKeyNames.Length == 0)
                        continue;

                    foreach (var subKeyName in subKeyNames)
                    {
                        using (var subKey = uninstallKey.OpenSubKey(subKeyName, true))
                        {
                            if (subKey == null)
                                continue;

                            if (displayName == (string)subKey.GetValue("DisplayName"))
                            {
                                string existingVersion = (string)subKey.GetValue("DisplayVersion");
                                _log.InfoFormat("Updating registry version from {0} to {1}", existingVersion, version);
                                subKey.SetValue("DisplayVersion", version.ToString());
                                return;
                            }
                        }
                    }
                }
            }

            // Reached only when neither path held a matching DisplayName, so no registry value was
            // changed.
            _log.WarnFormat("Failed to find registry key to update to version {0}", version);
        }

        #endregion
    }
}
