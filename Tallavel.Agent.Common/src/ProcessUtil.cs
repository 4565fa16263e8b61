/*
 * Stops and restarts processes and Windows services. StopProcess ends every process with a given
 * name, asking its main window to close and killing it when that request cannot be sent, and
 * returns the processes whose owner identity was found; the StartProcess overload taking a
 * WindowsIdentity can relaunch a program through Util.ExecuteImpersonated with one of them.
 * Service helpers stop a service and poll a bounded time for Stopped, or start one only when it is
 * stopped. Start failures are logged instead of thrown.
 */
namespace Tallavel.Agent.Common
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Reflection;
    using System.Security.Principal;
    using System.ServiceProcess;
    using System.Threading;
    using log4net;
    using Tallavel.Agent.Common.Security;

    public class ProcessUtil
    {
        static ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The caller owns the returned Process and WindowsIdentity objects and must dispose them;
        /// an empty dictionary means no process was running or no identity was found.
        /// </summary>
        public static Dictionary<Process, WindowsIdentity> StopProcess(string processName)
        {
            _log.DebugFormat("attempting to stop process {0}", processName);

            var impersonatedUsers = new Dictionary<Process, WindowsIdentity>();

            foreach (var proc in Process.GetProcessesByName(processName))
            {
                // Identities are kept so the caller can restart each process as its former user.
                // Processes with no identity are left out of the result and released here.
                var identity = Util.GetProcessIdentity(proc);
                if (identity != null)
                {
                    impersonatedUsers[proc] = identity;
                }

                _log.TraceFormat("soft close of process {0}", proc.Id);
                // CloseMainWindow returns false when there is no main window or the message cannot
                // be posted; true only means the message was posted, and nothing here waits for
                // the process to exit.
                if (!proc.CloseMainWindow())
                {
                    _log.TraceFormat("hard kill of process {0}", proc.Id);
                    proc.Kill();
                }

                if (identity != null)
                {
                    _log.DebugFormat("stopped process {0} (Id {1}, User {2})", processName, proc.Id, identity.Name);
                }
                else
                {
                    _log.DebugFormat("stopped process {0} (Id {1})", processName, proc.Id);
                    proc.Dispose();
                }
            }

            return impersonatedUsers;
        }

        public static void StartProcess(string processName, string workingDirectory)
        {
            try
            {
                var start = new ProcessStartInfo {FileName = processName, WorkingDirectory = workingDirectory};
                // Disposing the Process releases only this handle; the started program keeps
                // running.
                using (var proc = new Process {StartInfo = start})
                    proc.Start();
                _log.DebugFormat("started process {0}", processName);
            }
            catch (Exception ex)
            {
                // The path is combined only for the message; the error is logged and not rethrown.
                _log.ErrorFormat("Failed to start process {0}: {1}", System.IO.Path.Combine(workingDirectory, processName), ex);
            }
        }

        public static void StartProcess(string processName, string workingDirectory, WindowsIdentity runAs)
        {
            try
            {
                Util.ExecuteImpersonated(runAs, () =>
                {
                    var start = new ProcessStartInfo { FileName = processName, WorkingDirectory = workingDirectory };
                    using (var proc = new Process { StartInfo = start })
                        proc.Start();
                    _log.DebugFormat("started process {0} as {1}", processName, runAs.Name);
                });
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Failed to start process {0}: {1}", System.IO.Path.Combine(workingDirectory, processName), ex);
            }
        }

        public static void StopService(string serviceName)
        {
            // Waits up to 10 seconds by default.
            StopService(serviceName, 10);
        }
        
        public static void StopService(string serviceName, int sleepSeconds)
        {
            _log.DebugFormat("attempting to stop service {0}", serviceName);
            using (var controller = new ServiceController(serviceName))
            {
                if (controller.Status != ServiceControllerStatus.Stopped)
                {
                    controller.Stop();
                    // Status is kept from its first read until Refresh.
                    controller.Refresh();

                    // Polls once a second: with sleepSeconds 10 the loop sleeps at most 10 times,
                    // about 10 seconds after Stop, and with 0 it does not wait at all.
                    for (int i = 0; (controller.Status != ServiceControllerStatus.Stopped) && (i < sleepSeconds); i++)
                    {
                        Thread.Sleep(1000);
                        controller.Refresh();
                    }

                    if (controller.Status != ServiceControllerStatus.Stopped)
                    {
                        _log.ErrorFormat("failed to stop service {0} in {1} seconds", serviceName, sleepSeconds);
                    }
                }
            }

            // Logged even when the service was already stopped or did not stop in time.
            _log.DebugFormat("stopped service {0}", serviceName);
        }

        public static void StartService(string serviceName)
        {
            _log.DebugFormat("attempting to start service {0}", serviceName);
            using (var controller = new ServiceController(serviceName))
            {
                // A service in any other state, such as StartPending or Running, is left alone and
                // logged as an error.
                if (controller.Status != ServiceControllerStatus.Stopped)
                {
                    _log.ErrorFormat("service {0} is not in a stopped state!", serviceName);
                    return;
                }

                controller.Start();
            }

            // Start does not wait, so this is logged once the start is requested, not once the
            // service is running.
            _log.DebugFormat("restarted service {0}", serviceName);
        }
    }
}
