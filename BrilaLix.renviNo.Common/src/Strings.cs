using System.IO;

namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// Product, service and file names shared by the installer parts.
    /// </summary>
    public static class Strings
    {
        public const string EMULATOR_NAME = "BrilaLix";

        public const string BstHDPlusDrvName = "BrilaLixDrv";
        public const string BstHDPlusDrvDisplayName = "BrilaLix Hypervisor Driver";
        public const string BstHypervisorDrvName = "BrilaLixHypervisor";
        public const string BstLogRotatorServiceName = "BrilaLixLogRotator";
        public const string OldBstUpdaterServiceName = "BrilaLixUpdater";

        // The firewall rule name.
        public const string BrilalixServiceString = "BrilaLix Service";

        // The 32-bit registry view of the base key, linked to it by RegistrySymlinkUtils.
        public const string ClientRegistry32BitPath = @"Software\WOW6432Node\BrilaLix";

        public const string TmpVdiData = "BrilaLixData.vdi";
        public const string TmpVdiSDCard = "BrilaLixSDCard.vdi";
        public const string UserInfoBackupFileName = "BrilaLixUserInfo.txt";

        public static string GetBstAndroidDir(string vmName)
        {
            return Path.Combine(RegistryManager.Instance.DataDir, vmName);
        }

        public static string GetHDPlusAndroidServiceName(string vmName)
        {
            return EMULATOR_NAME + "PlusSvc_" + vmName;
        }

        public static string GetAndroidPlusServiceDisplayName(string vmName)
        {
            return EMULATOR_NAME + " Plus Service " + vmName;
        }
    }
}
