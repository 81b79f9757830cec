/*
 * Holds the installer's result codes and the names of its progress stages.
 */
namespace BrilaLix.renviNo.InstallerUtils
{
    /// <summary>
    /// Results of the install checks and steps; a failure is kept as the installer's exit code.
    /// </summary>
    public enum InstallerCodes
    {
        /// <summary>
        /// Every failure is negative and 0 is success; PerformPreInstallChecks casts these values
        /// to int, so changing one changes what callers of the installer see.
        /// </summary>
        Success = 0,
        DriverInstallFailed = -6,
        InstallDirNotGiven = -11,
        DataDirNotGiven = -12,
        InstallDirNotFullPath = -13,
        DataDirNotFullPath = -14,
        ServiceMarkedForDeletion = -30,
        VirtualBoxConfigCreationFailed = -41,
        VmConfigCreationFailed = -42,
        DriverFileMissing = -43,
        RegistryBackupFailed = -51,
        InstallDirBackupFailed = -52,
        DataDirBackupFailed = -53
    }

    /// <summary>
    /// The stages take the implicit values 0 through 9 in the order listed.
    /// </summary>
    public enum InstallerStages
    {
        Initialising,
        Copying_files,
        Creating_Backup,
        CopyingBrilalixEnvironment,
        ConfiguringBrilalixEnvironment,
        ReadingRegistryInformation,
        InstallingBrilalixComponents,
        CreatingBrilalixWindowsEntries,
        Rolling_Back_Changes,
        Reverting_Changes
    }
}
