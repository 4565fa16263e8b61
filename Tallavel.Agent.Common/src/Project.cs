/*
 * Startup helpers for the agent process: the folder of the assembly holding this code, two guards
 * that end the process with exit code -1 when another instance is running, and a search of the
 * Windows Installer product keys for a display name. EnsureUniqueInstance compares running process
 * names and is skipped under a debugger; EnsureUniqueService creates a named global mutex and
 * keeps it in _lock for the life of the process.
 */
namespace Tallavel.Agent.Common
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using log4net;
    using Microsoft.Win32;

    public class Project
    {
        /// <summary>
        /// Holding the mutex in a static field keeps it from being collected and finalized, which
        /// would close its handle and free the name for another instance.
        /// </summary>
        public static Mutex _lock = null;
        static ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string Directory
        {
            // This is the folder of the assembly containing Project, which need not be the entry
            // executable.
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        // prevents two instances of a program from running at the same time
        public static void EnsureUniqueInstance(string appName)
        {
            if (Debugger.IsAttached)
            {
                return;
            }

            var currentProcess = Process.GetCurrentProcess();

            // appName is matched as GetProcessesByName expects, without path or extension. The
            // query is lazy, so it lists processes again at Any and again at Select.
            var duplicates = from proc in Process.GetProcessesByName(appName)
                             where proc.Id != currentProcess.Id
                             select proc;

            if (duplicates.Any())
            {
                var pidString = String.Join(",", duplicates.Select(p => p.Id.ToString()).ToArray());
                Console.WriteLine("Found another running processes named {0}", appName);
                _log.ErrorFormat("{0} is already running; pid(s): {1}", appName, pidString);
                Environment.Exit(-1);
            }
            else
            {
                Console.WriteLine("Didn't find any other running processes named {0}", appName);
                _log.DebugFormat("Didn't find any other running processes named {0}", appName);
            }
        }

        public static void EnsureUniqueService(string serviceName)
        {
            try
            {
                bool createdNew;
                // The Global\ prefix places the name in the machine-wide namespace, so instances
                // in different sessions see the same mutex; createdNew is false when it already
                // existed.
                _lock = new Mutex(true, @"Global\" + serviceName, out createdNew);
                if (!createdNew)
                {
                    _log.ErrorFormat("There is already an instance of {0} running", serviceName);
                    Environment.Exit(-1);
                }
                else
                {
                    _log.DebugFormat("No other instances of {0} detected as running", serviceName);
                }
            }
            catch (Exception ex)
            {
                // Any failure creating the mutex, such as access denied, also ends the process.
                _log.Error("Caught exception while checking for unique service instance", ex);
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Returns the name of the first subkey of Installer\Products whose ProductName equals
        /// displayName with a case-sensitive comparison, or null when none matches, the key is
        /// missing, or an exception occurs.
        /// </summary>
        public static string GetProductUpdateGuid(string displayName)
        {
            string productUpdateGuid = null;
            try
            {
                using (var prodKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\Products"))
                {
                    if (prodKey == null)
                    {
                        _log.InfoFormat("Failed to find Win32_Product key in registry");
                        return null;
                    }

                    foreach (var subkeyName in prodKey.GetSubKeyNames())
                    {
                        // The subkey is opened read-only: ProductName is only read.
                        using (var subkey = prodKey.OpenSubKey(subkeyName))
                        {
                            if (subkey == null)
                                continue;

                            // A missing ProductName reads as null and matches only a null
                            // displayName; a non-string value makes the cast throw, which ends the
                            // search with null.
                            if (displayName == (string)subkey.GetValue("ProductName"))
                            {
                                productUpdateGuid = subkeyName;
                                break;
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                _log.WarnFormat("caught exception while locating update guid for Win32_Product: {0}", ex);
            }
            
            return productUpdateGuid;
        }
    }
}
