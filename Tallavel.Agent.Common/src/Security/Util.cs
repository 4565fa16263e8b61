/*
 * Reads which user a process runs as, and runs code as another user. GetProcessIdentity opens the
 * process with query rights, opens its token with query and duplicate rights, and builds a
 * WindowsIdentity from that token. A finally block closes whichever handles were opened, including
 * on the early null returns. An identity it returns can be passed to ExecuteImpersonated, which
 * switches the calling thread to that user only while one action runs.
 */
namespace Tallavel.Agent.Common.Security
{
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using log4net;

    public static class Util
    {
        static ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Win32 access rights: PROCESS_QUERY_INFORMATION for OpenProcess, and TOKEN_QUERY combined
        /// with TOKEN_DUPLICATE in one mask for OpenProcessToken.
        /// </summary>
        private const uint ProcessQueryInformation = 0x0400;
        private const uint TokenQuery = 0x0008;
        private const uint TokenDuplicate = 0x0002;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// True when the current user is in the Administrators role.
        /// </summary>
        public static bool IsProcessPrivileged
        {
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        /// <summary>
        /// The user the process runs as, read from its token; null, logged, when a step fails.
        /// </summary>
        public static WindowsIdentity GetProcessIdentity(Process process)
        {
            var processHandle = IntPtr.Zero;
            var token = IntPtr.Zero;
            try
            {
                processHandle = OpenProcess(ProcessQueryInformation, false, process.Id);
                if (processHandle == IntPtr.Zero)
                {
                    // GetLastWin32Error is read straight after the failed call, which SetLastError
                    // = true on the import allows; any later native call could overwrite the code.
                    _log.WarnFormat("failed to open process {0}: error {1}", process.Id, Marshal.GetLastWin32Error());
                    return null;
                }

                if (!OpenProcessToken(processHandle, TokenQuery | TokenDuplicate, out token))
                {
                    _log.WarnFormat("failed to open the token of process {0}: error {1}", process.Id, Marshal.GetLastWin32Error());
                    return null;
                }

                return new WindowsIdentity(token);
            }
            catch (Exception ex)
            {
                _log.WarnFormat("failed to read the identity of process {0}: {1}", process.Id, ex);
                return null;
            }
            finally
            {
                // The token is closed before the process it came from; the returned
                // WindowsIdentity holds its own duplicate of the token, so it stays usable
                // afterwards.
                if (token != IntPtr.Zero) CloseHandle(token);
                if (processHandle != IntPtr.Zero) CloseHandle(processHandle);
            }
        }

        /// <summary>
        /// Runs the action as the given user and returns to the current user afterwards.
        /// </summary>
        public static void ExecuteImpersonated(WindowsIdentity identity, Action action)
        {
            // Disposing the context reverts to the previous identity, so the thread returns to its
            // own user even when the action throws.
            using (identity.Impersonate())
            {
                action();
            }
        }
    }
}
