/*
 * Keeps a program from running twice, either by process name or by a machine-wide named mutex. It
 * also reports whether the program runs on Mono and which folder holds this assembly. Separately,
 * it looks up a Windows Installer product's registry subkey name by display name. When a
 * uniqueness check finds another instance or fails, the process ends with exit code -1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using System.Threading;

namespace Tallavel.Common
{
    public class Project
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static bool IsMono {
            get {
                // Mono defines the type Mono.Runtime, so its presence is the test.
                return Type.GetType ("Mono.Runtime") != null;
            }
        }

        public static string Directory
        {
            get
            {
                // The executing assembly is the one holding this class, so this is that assembly's
                // folder, not necessarily the entry program's.
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        public static void EnsureUniqueInstance(string appName)
        {
            // Under a debugger the check is skipped entirely, so a second copy may run.
            if (Debugger.IsAttached)
                return;
            var currentProcess = Process.GetCurrentProcess();
            // appName must be a process name without extension. The query is deferred, so Any and
            // the id list each take a fresh snapshot of running processes.
            var duplicates = from process in Process.GetProcessesByName(appName)
                             where process.Id != currentProcess.Id
                             select process;
            if (duplicates.Any())
            {
                var ids = string.Join(",", (from process in duplicates
                                            select process.Id.ToString()).ToArray());
                Console.WriteLine("Found another running processes named {0}", appName);
                _log.ErrorFormat("{0} is already running; pid(s): {1}", appName, ids);
                Environment.Exit(-1);
            }
            else
            {
                Console.WriteLine("Didn't find any other running processes named {0}", appName);
                _log.DebugFormat("Didn't find any other running processes named {0}", appName);
            }
        }
        /// <summary>
        /// Holds the mutex for the life of the process. While it is referenced, its handle stays
        /// open and later instances keep seeing the name.
        /// </summary>
        public static Mutex _lock = null;

        public static void EnsureUniqueService(string serviceName)
        {
            try
            {
                bool createdNew;
                // The Global\ prefix puts the name in the machine-wide namespace, so instances in
                // other sessions conflict too. createdNew is false when the name already exists.
                _lock = new Mutex(true, @"Global\" + serviceName, out createdNew);
                if (!createdNew)
                {
                   _log.ErrorFormat(@"There is already an instance of {0} running", serviceName);
                   Environment.Exit(-1);
                }
                else
                {
                     _log.DebugFormat(@"No other instances of {0} detected as running", serviceName);           
                }

            }
            catch (Exception err)
            {
                // Any exception, such as access being denied to an existing mutex, also ends the
                // process.
                _log.Error("Caught exception while checking for unique service instance", err);
                Environment.Exit(-1);
            }
        }

        public static string GetProductUpdateGuid(string displayName)
        {
            string productUpdateGuid = null;

            try
            {
                using (var key = Registry.LocalMachine
                                        .OpenSubKey(@"SOFTWARE\Classes\Installer\Products"))
                {
                    if (key == null)
                    {
                        _log.InfoFormat("Failed to find Win32_Product key in registry");
                        return null;
                    }
                    foreach (var subKeyName in key.GetSubKeyNames())
                    {
                        // Opened read-only: ProductName is only read.
                        using (var subKey = key.OpenSubKey(subKeyName))
                        {
                            if (subKey == null) continue;
                            // The comparison is exact and case-sensitive, and the first matching
                            // subkey name is returned. The result is null when nothing matches,
                            // when the key is absent or when reading fails.
                            if (displayName == (string)subKey.GetValue("ProductName"))
                            {
                                productUpdateGuid = subKeyName;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
               _log.WarnFormat("caught exception while locating update guid for Win32_Product: {0}", err);
            }
            return productUpdateGuid;
        }
    }
}
