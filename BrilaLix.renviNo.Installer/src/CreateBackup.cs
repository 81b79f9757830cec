using System.ComponentModel;
using System.IO;

using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.InstallerUtils;

namespace BrilaLix.renviNo.Installer
{
    /// <summary>
    /// Before an upgrade, keeps the registry in its backup key and moves the install and data
    /// folders to BackupInstallDir and BackupDataDir, where the upgrade takes the user data from.
    /// </summary>
    class CreateBackup
    {
        InstallerProperties installerProperties;
        BackgroundWorker bwInstallProduct;

        public CreateBackup(BackgroundWorker bwInstallProduct, InstallerProperties installerProperties)
        {
            this.bwInstallProduct = bwInstallProduct;
            this.installerProperties = installerProperties;
        }

        /// <summary>
        /// Returns Success, or the code of the step that failed.
        /// </summary>
        public int CreateProductBackUp()
        {
            bwInstallProduct.ReportProgress(5, InstallerStages.Creating_Backup.ToString());
            if (!InstallerUtils.InstallerUtils.BackUpRegistry(RegistryManager.Instance.BaseKeyPath))
            {
                return (int)InstallerCodes.RegistryBackupFailed;
            }
            if (!MoveToBackup(installerProperties.InstallDir, installerProperties.BackupInstallDir))
            {
                return (int)InstallerCodes.InstallDirBackupFailed;
            }
            if (!MoveToBackup(installerProperties.DataDir, installerProperties.BackupDataDir))
            {
                return (int)InstallerCodes.DataDirBackupFailed;
            }
            Logger.Info("Created product backup");
            return (int)InstallerCodes.Success;
        }

        /// <summary>
        /// A backup left by an earlier upgrade is replaced. A folder that is not there needs none.
        /// </summary>
        private bool MoveToBackup(string dir, string backupDir)
        {
            Logger.Info("Moving {0} to backup {1}", dir, backupDir);
            if (!Directory.Exists(dir))
            {
                return true;
            }
            if (Directory.Exists(backupDir))
            {
                Directory.Delete(backupDir, true);
            }
            return InstallerUtils.InstallerUtils.MoveDirectory(dir, backupDir);
        }
    }
}
