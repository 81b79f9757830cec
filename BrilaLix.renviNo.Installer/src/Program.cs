/*
 * Reads the two command-line folders into an InstallerProperties and marks the run as an upgrade
 * when the registry already records an install folder. It then takes a machine-wide named mutex so
 * that only one installer runs, and hands control to InstallerUi. After building the form, Main
 * only pumps messages.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.InstallerUtils;

namespace BrilaLix.renviNo.Installer
{
    static class Program
    {
        /// <summary>
        /// Installer.exe &lt;installDir&gt; &lt;dataDir&gt;. An install already in the registry
        /// makes this run an upgrade of it. The form runs the install without being shown, and
        /// its completion handler ends the process with the result.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            InstallerProperties installerProperties = new InstallerProperties();
            // A missing argument stays null, which PerformPreInstallChecks rejects as
            // InstallDirNotGiven or DataDirNotGiven.
            installerProperties.InstallDir = args.Length > 0 ? args[0] : null;
            installerProperties.DataDir = args.Length > 1 ? args[1] : null;
            installerProperties.Title = Strings.EMULATOR_NAME;
            installerProperties.LogFilePath = Logger.LogFilePath;
            Logger.Info("Installer started with install dir {0} and data dir {1}", installerProperties.InstallDir, installerProperties.DataDir);

            // Registry.GetValue returns null when the key or the value is absent, so on a machine
            // without the product IsUpgradeScenario stays at its default.
            string previousInstallDir = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + RegistryManager.Instance.BaseKeyPath, "InstallDir", null);
            if (!string.IsNullOrEmpty(previousInstallDir))
            {
                installerProperties.IsUpgradeScenario = true;
                installerProperties.VmList = RegistryManager.Instance.VmList;
                Logger.Info("Upgrading the install in {0} with vms {1}", previousInstallDir, string.Join(",", installerProperties.VmList));
            }

            bool isOnlyInstaller;
            // The mutex is requested as already owned; isOnlyInstaller comes back false when
            // another process holds a mutex of this name. Storing it in a static field keeps the
            // reference for the whole run.
            InstallerUi.sInstallerLock = new Mutex(true, Strings.EMULATOR_NAME + "-Installer", out isOnlyInstaller);
            if (!isOnlyInstaller)
            {
                Logger.Error("Another installer is running");
                Environment.Exit(-1);
            }
            InstallerUi.sThisForm = new InstallerUi(installerProperties);
            // Application.Run with no form starts the message loop without showing any window, and
            // it returns only when that loop is ended.
            Application.Run();
        }
    }
}
