using System.IO;

using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.InstallerUtils;

namespace BrilaLix.renviNo.Installer
{
    /// <summary>
    /// The checks made before anything is installed: the install and data folders are given and
    /// are full paths.
    /// </summary>
    class PreInstallChecks
    {
        InstallerProperties installerProperties;
        string installDir;
        string dataDir;

        public PreInstallChecks(InstallerProperties installerProperties, string installDir, string dataDir)
        {
            this.installerProperties = installerProperties;
            this.installDir = installDir;
            this.dataDir = dataDir;
        }

        /// <summary>
        /// Returns Success, or the code of the first check that fails.
        /// </summary>
        public int PerformPreInstallChecks()
        {
            Logger.Info("Performing pre-install checks for install dir {0} and data dir {1}, upgrade : {2}",
                installDir, dataDir, installerProperties.IsUpgradeScenario);
            if (string.IsNullOrEmpty(installDir))
            {
                return (int)InstallerCodes.InstallDirNotGiven;
            }
            if (string.IsNullOrEmpty(dataDir))
            {
                return (int)InstallerCodes.DataDirNotGiven;
            }
            if (!Path.IsPathRooted(installDir))
            {
                return (int)InstallerCodes.InstallDirNotFullPath;
            }
            if (!Path.IsPathRooted(dataDir))
            {
                return (int)InstallerCodes.DataDirNotFullPath;
            }
            return (int)InstallerCodes.Success;
        }
    }
}
