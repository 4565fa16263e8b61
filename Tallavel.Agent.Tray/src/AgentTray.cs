/*
 * Starts the tray app: enables visual styles, builds the Tray form, sends unhandled exceptions to
 * its static log handler, then runs the message loop until Exit.
 */
using System;
using System.ServiceProcess;
using System.Security.Principal;
using System.Windows.Forms;

namespace Tallavel.Agent.Tray
{
    static class AgentTray
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Tray tray = new Tray();
            AppDomain.CurrentDomain.UnhandledException += Tray.LastResortHandler;
            Application.Run(tray);
        }
    }
}
