namespace BrilaLix.renviNo.Common
{
    public static class ExitCodes
    {
        /// <summary>
        /// Deployment failures. They are positive, so they never meet an InstallerCodes value.
        /// </summary>
        public enum ExitCode
        {
            TokenAndTagSettingFailed = 1,
            SymlinkCreationFailed = 2,
            HDPlusPreReqCopyFailed = 3,
            PortRegistrationFailed = 4,
            ControlPanelRegistryCreationFailed = 5,
            CopyingFilesFailed = 6,
            UpgradeFailed = 7,
            ForcedRollback = 8
        }
    }
}
