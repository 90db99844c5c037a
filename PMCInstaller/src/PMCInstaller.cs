/*
 * Installs an app by copying staged files from a temporary folder into a subfolder of a directory
 * read from the registry, then starting the program registered under CEAPPMGR_PATH with the app's
 * ini file. The constructor wires three handlers. Before install copies the files and starts that
 * program, after install empties the staging folder, and before uninstall deletes the installed
 * files and folder. GetAppInstallDirectory is shared by install and uninstall, so both act on the
 * same path.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using Microsoft.Win32;

namespace PMCInstaller
{
    [RunInstaller(true)]
    public class PMCInstaller : Installer
    {
        private const string CEAPPMGR_PATH = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\CEAPPMGR.EXE";
        private const string ACTIVESYNC_INSTALL_PATH = @"SOFTWARE\Microsoft\Windows CE Services";
        private const string INSTALLED_DIR = @"InstalledDir";
        private const string CEAPPMGR_EXE_FILE = @"CEAPPMGR.EXE";
        private const string CEAPPMGR_INI_FILE = @"PocketMobileClub.ini";
        private const string APP_SUBDIR = @"\PocketMobileClub";

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Staging folder read by both install handlers; its files must already be there when
        /// BeforeInstall runs.
        /// </summary>
        private string TEMP_PATH = System.Environment.SystemDirectory + @"\TEMP\PocketMobileClub";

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

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        #endregion


        public PMCInstaller()
        {
            InitializeComponent();

            this.BeforeInstall += new InstallEventHandler(PMCInstaller_BeforeInstall);
            this.AfterInstall += new InstallEventHandler(PMCInstaller_AfterInstall);
            this.BeforeUninstall += new InstallEventHandler(PMCInstaller_BeforeUninstall);
        }


        private string GetAppInstallDirectory()
        {
            // A missing key throws, which stops the install or uninstall step that called this
            // method.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(ACTIVESYNC_INSTALL_PATH);
            if (key == null)
            {
                throw new Exception("ActiveSync is not installed.");
            }
            string activesyncInstallDir = (string)key.GetValue(INSTALLED_DIR);
            // Plain string concatenation: APP_SUBDIR begins with a backslash, so a stored value of
            // C:\Tools gives C:\Tools\PocketMobileClub.
            string ret = activesyncInstallDir + APP_SUBDIR;
            key.Close();

            return ret;
        }

        private void PMCInstaller_BeforeInstall(object sender, InstallEventArgs e)
        {
            string installDir = GetAppInstallDirectory();

            // установка файлов
            Directory.CreateDirectory(installDir);
            foreach (string fileName in Directory.GetFiles(TEMP_PATH))
            {
                // Only top-level files in the staging folder are copied, and existing files with
                // the same name are overwritten.
                File.Copy(fileName, Path.Combine(installDir, Path.GetFileName(fileName)), true);
            }

            // запуск CEAppMgr с ini-файлом приложения
            RegistryKey key = Registry.LocalMachine.OpenSubKey(CEAPPMGR_PATH);
            // Passing null to GetValue reads the key's default value, which holds the executable
            // path.
            String CEAppMgrPath = (string)key.GetValue(null);
            key.Close();
            // The ini path is quoted so that spaces in the install directory stay in one argument;
            // the process is started without waiting for it to finish.
            Process.Start(CEAppMgrPath, "\"" + Path.Combine(installDir, CEAPPMGR_INI_FILE) + "\"");
        }

        private void PMCInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            foreach (string fileName in Directory.GetFiles(TEMP_PATH))
            {
                // Only the files are deleted; the staging folder itself stays.
                File.Delete(fileName);
            }
        }

        private void PMCInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            string installDir = GetAppInstallDirectory();
            foreach (string fileName in Directory.GetFiles(installDir))
            {
                File.Delete(fileName);
            }
            // Non-recursive delete: it succeeds only when the folder has no subfolders, since only
            // top-level files were removed above.
            Directory.Delete(installDir);
        }
    }
}
