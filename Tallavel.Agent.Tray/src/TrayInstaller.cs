/*
 * Installer hooks for the tray app, which install tools find through the RunInstaller attribute.
 * After a committed install it starts the tray program from the project directory; on uninstall it
 * runs the base uninstall and then empties that directory.
 */
namespace Tallavel.Agent.Tray
{
    using System.Collections;
    using System.Reflection;
    using System.IO;
    using System.Diagnostics;


    [System.ComponentModel.RunInstaller(true)]
    public class TrayInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components = null;

        public TrayInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs only after the whole install has committed, so a rolled-back install never launches
        /// the tray. The program path is the project directory joined with the executing assembly's
        /// simple name, which carries no file extension.
        /// </summary>
        protected override void OnCommitted(IDictionary savedState)
        {
            base.OnCommitted(savedState);

            Directory.SetCurrentDirectory(Tallavel.Agent.Common.Project.Directory);

            string procName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            string procPath = Path.Combine(Tallavel.Agent.Common.Project.Directory, procName);

            Process.Start(procPath);
        }

        /// <summary>
        /// After the base uninstall, deletes each top-level file and, recursively, each subfolder
        /// of the project directory. Each delete is tried on its own and its failure is ignored, so
        /// one locked file does not stop the rest.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            string[] files = Directory.GetFiles(Tallavel.Agent.Common.Project.Directory);
            foreach (string file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch { }
            }
            string[] folders = Directory.GetDirectories(Tallavel.Agent.Common.Project.Directory);
            foreach (string folder in folders)
            {
                try
                {
                    Directory.Delete(folder, true);
                }
                catch { }
            }
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
