/*
 * Finds, stops and starts Windows processes and services by name, id or command line, and locates
 * executables on PATH. Each process stopper follows the same sequence. It first asks the process
 * to close its main window and kills it only when that request cannot be delivered. It does not
 * wait for the process to exit. Lookups by name strip the extension before matching, while the
 * command-line search passes the name to WMI unchanged. Each service helper works through its own
 * ServiceController, which is disposed when the call ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;

using Tallavel.Agent.Common.Security;

namespace Tallavel.Common
{
    public class ProcessUtil
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns only processes whose identity could be read; processes without one are still
        /// stopped but left out of the map, and released.
        /// </summary>
        public static Dictionary<Process, WindowsIdentity> StopProcessWithIdentity(string processName)
        {
            _log.DebugFormat("attempting to stop process {0}", processName);
            var retval = new Dictionary<Process, WindowsIdentity>();
            // Process names carry no extension, so "app.exe" and "app" both match processes named
            // app.
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName)))
            {
                var identity = Util.GetProcessIdentity(p);
                // Only processes whose identity was read become keys, and the caller then owns
                // those Process objects.
                if (identity != null)
                   retval[p] = identity;
                LogUtil.TraceFormat(_log, "soft close of process {0}", p.Id);
                // CloseMainWindow returns false when there is no main window to signal, as with a
                // console or service process, and only then is Kill used. A true return only means
                // the close request was sent, so the process may still be running when this method
                // returns.
                if (!p.CloseMainWindow())
                {
                    LogUtil.TraceFormat(_log, "hard kill of process {0}", p.Id);
                    p.Kill();
                }
                if (identity != null )
                   _log.DebugFormat("stopped process {0} (Id {1}, User {2})", processName, p.Id, identity.Name);
                else
                {
                   _log.DebugFormat("stopped process {0} (Id {1})", processName, p.Id);
                   // A process left out of the map is disposed here, after its id has been read
                   // for the log line.
                   p.Dispose();
                }
            }
            return retval;
        }

        /// <summary>
        /// Returns every matched Process undisposed, even one still shutting down, and an empty
        /// list when nothing matches.
        /// </summary>
        public static IEnumerable<Process> StopProcess(string processName)
        {
            _log.DebugFormat("attempting to stop process {0}", processName);
            var retval = new List<Process>();
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName)))
            {
                LogUtil.TraceFormat(_log, "soft close of process {0}", p.Id);
                if (!p.CloseMainWindow())
                {
                    LogUtil.TraceFormat(_log, "hard kill of process {0}", p.Id);
                    p.Kill();
                }
                _log.DebugFormat("stopped process {0} (Id {1})", processName, p.Id);
                retval.Add(p);
            }
            return retval;
        }

        public static Process StopProcess(int pid)
        {
            _log.DebugFormat("attempting to stop process with ID {0}", pid);
            Process p = null;
            try
            {
                // GetProcessById throws ArgumentException when no process has this id, and that
                // becomes a null return. Errors from closing or killing are not caught here.
                p = Process.GetProcessById(pid);
            }
            catch (ArgumentException)
            {
                return null;
            }

            LogUtil.TraceFormat(_log, "soft close of process {0}", p.Id);
            // The name is read first: a process that has exited has none.
            var name = p.ProcessName;
            if (!p.CloseMainWindow())
            {
                LogUtil.TraceFormat(_log, "hard kill of process {0}", p.Id);
                p.Kill();
            }
            _log.DebugFormat("stopped process {0} (Id {1})", name, p.Id);

            return p;
        }

        /// <summary>
        /// Builds a hidden, windowless process without the shell so that the env entries can be
        /// applied. With delayStart the Process comes back configured but not started, and the
        /// caller must call Start.
        /// </summary>
        public static Process StartProcess(string processName, string args = null, string workingDir = null, Dictionary<string,string> env = null, bool delayStart = false)
        {
            Process retval = null;
            try
            {
                ProcessStartInfo pinfo = new ProcessStartInfo {FileName = processName, 
                   UseShellExecute = false,  CreateNoWindow = true,
                   WindowStyle = ProcessWindowStyle.Hidden
                 };
                if (env != null)
                {
                    foreach (var kv in env)
                        pinfo.EnvironmentVariables[kv.Key] = kv.Value;
                }
                if (args != null)
                    pinfo.Arguments = args;
                if (workingDir != null)
                    pinfo.WorkingDirectory = workingDir;
                
                retval = new Process { StartInfo = pinfo };
                if (!delayStart)
                   retval.Start();
            }
            catch (Exception)
            {
            }
            // Every exception is swallowed. The result is null if the exception came while
            // building the start info, and the unstarted Process if Start itself failed.
            return retval;
        }

        public static void StartProcess(string processName, string workingDirectory, WindowsIdentity runAs)
        {
            try
            {
                // Start runs inside the delegate, so the child is launched while runAs is
                // impersonated. A failure there or in the launch is logged and not rethrown.
                Util.ExecuteImpersonated(runAs, () =>
                {
                    var pinfo = new ProcessStartInfo { FileName = processName, WorkingDirectory = workingDirectory };
                    // Disposing releases only this Process object's handle, and the started
                    // program keeps running.
                    using (var p = new Process { StartInfo = pinfo })
                        p.Start();
                    _log.DebugFormat("started process {0} as {1}", processName, runAs.Name);
                });
            }
            catch (Exception err)
            {
                _log.ErrorFormat("Failed to start process {0}: {1}", Path.Combine(workingDirectory, processName), err);
            }
        }

        public static void StopService(string serviceName)
        {
            StopService(serviceName, 10);
        }
        public static void StopService(string serviceName, int sleepSeconds)
        {
            _log.DebugFormat("attempting to stop service {0}", serviceName);
            using (var service = new ServiceController(serviceName))
            {
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    // Stop only requests the stop. The loop below then polls once a second, so
                    // with the default of 10 the wait ends after at most ten one-second sleeps. A
                    // service that still has not stopped is only logged.
                    service.Stop();
                    // Status is kept from its first read until Refresh.
                    service.Refresh();
                    // wait up to sleepSeconds for the service to stop
                    for (int i = 0; service.Status != ServiceControllerStatus.Stopped && i < sleepSeconds; i++)
                    {
                        Thread.Sleep(1000);
                        service.Refresh();
                    }
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        _log.ErrorFormat("failed to stop service {0} in {1} seconds", serviceName, sleepSeconds);
                    }
                }
            }
            _log.DebugFormat("stopped service {0}", serviceName);
        }
        public static void StartService(string serviceName)
        {
            _log.DebugFormat("attempting to start service {0}", serviceName);
            using (var service = new ServiceController(serviceName))
            {
                // Start is attempted only from Stopped, so any other state, including StartPending
                // or Running, logs an error and returns. The method does not wait for the service
                // to reach Running.
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    _log.ErrorFormat("service {0} is not in a stopped state!", serviceName);
                    return;
                }
                service.Start();
            }
            _log.DebugFormat("restarted service {0}", serviceName);
        }
        /// <summary>
        /// Returns null instead of throwing when no process has this id.
        /// </summary>
        public static Process FindProcess(int pid)
        {
            Process p = null;
            try
            {
                p = Process.GetProcessById(pid);
            }
            catch (ArgumentException)
            {
            }
            return p;
        }

        public static IEnumerable<Process> FindProcess(string exeName)
        {
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName));
        }

        public static IEnumerable<Process> FindProcess(string exeName, string commandLine)
        {
            // Unlike the other lookups, the name is compared as given against Win32_Process.Name,
            // which includes the extension. The command line must match exactly, not as a
            // substring.
            var wmiQuery = string.Format("select ProcessId from Win32_Process where Name='{0}' and CommandLine = '{1}'",
                                         EscapeWql(exeName), EscapeWql(commandLine));
            var searcher = new ManagementObjectSearcher(wmiQuery);
            var pidlist = new List<int>();
            using (searcher)
            using (var found = searcher.Get())
            foreach (var mo in found)
            {
               pidlist.Add(Convert.ToInt32(mo["ProcessId"]));
            }

            // The query is deferred, so FindProcess(int) runs for each id every time the result is
            // enumerated. A process that exited after the WMI search yields null.
            return from i in pidlist
                   select FindProcess(i);
        }

        private static string EscapeWql(string value)
        {
            if (value == null)
                return null;
            // Backslashes are doubled before quotes are escaped, so the backslash added before
            // each quote is not doubled again. For example, a'b\c becomes a\'b\\c.
            return value.Replace(@"\", @"\\").Replace("'", @"\'");
        }

        public static string Which(string exeName)
        {
            // Returns the first candidate path that exists on disk, or null when none does.
            var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            var pathComponents = path.Split(';');
            var fileInfo = new FileInfo(exeName);
            var basename = Path.GetFileNameWithoutExtension(fileInfo.Name);
            IEnumerable<string> variationPaths;
            if (OsVersion.IsWindows())
            {
                var extensions = new List<string>();
                // A name with an extension is tried only with that extension. A name without one
                // is tried with each PATHEXT entry in order.
                if (string.IsNullOrEmpty(fileInfo.Extension))
                    extensions.AddRange((Environment.GetEnvironmentVariable("PATHEXT")??string.Empty).Split(';'));
                else
                    extensions.Add(fileInfo.Extension);

                // Directories form the outer loop, so every extension is tried in one directory
                // before moving to the next. With PATH "C:\a;C:\b" and PATHEXT ".COM;.EXE", "git"
                // yields C:\a\git.COM, C:\a\git.EXE, C:\b\git.COM, C:\b\git.EXE.
                variationPaths = from dir in pathComponents
                                 from x in extensions
                                 select Path.Combine(dir, basename + x);
            }
            else
            {
                // Outside Windows, PATH is not searched. The name is resolved against the current
                // directory, or used as is when it is absolute.
                variationPaths = new[] { fileInfo.FullName };
            }
            return variationPaths.FirstOrDefault(File.Exists);
        }
    }
}
