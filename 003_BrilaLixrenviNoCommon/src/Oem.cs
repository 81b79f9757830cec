using System.ComponentModel;

namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// The OEM settings that the installer reads, with the defaults of a silent install.
    /// </summary>
    public class Oem
    {
        private static Oem sInstance;

        private string mOem = "BrilaLix";
        private bool mIsShowUIDuringInstallationUninstallation = false;
        private bool mIsCreateControlPanelUninstallEntry = true;
        private bool mIsKeepAgentAlive = true;
        private bool mIsRunDirectoryPermissionOnBrilaLixFolder = true;
        private bool mIsRestoreUserInfoFromTemp = true;
        private bool mIsAddMessagingSupport = false;
        private bool mIsLookForPartnerFile = false;
        private bool mIsTagTextFilePresentForOem = false;
        private string mDesktopShortcutFileName = "BrilaLix.lnk";
        private BindingList<string> mDeleteDesktopShortcutFileNames = new BindingList<string>();
        private string mEnginePreference = "plus";
        private string mDNSValue = "";
        private string mCustomDPI = "";
        private ulong mAndroidFeatureBits = 0;
        private ulong mAppsOEMFeaturesBits = 0;
        private ulong mWindowsOEMFeatures = 0;

        public static Oem Instance
        {
            get
            {
                if (sInstance == null)
                {
                    sInstance = new Oem();
                }
                return sInstance;
            }
        }

        public string OEM
        {
            get { return mOem; }
            set { mOem = value; }
        }

        public bool IsShowUIDuringInstallationUninstallation
        {
            get { return mIsShowUIDuringInstallationUninstallation; }
            set { mIsShowUIDuringInstallationUninstallation = value; }
        }

        public bool IsCreateControlPanelUninstallEntry
        {
            get { return mIsCreateControlPanelUninstallEntry; }
            set { mIsCreateControlPanelUninstallEntry = value; }
        }

        public bool IsKeepAgentAlive
        {
            get { return mIsKeepAgentAlive; }
            set { mIsKeepAgentAlive = value; }
        }

        public bool IsRunDirectoryPermissionOnBrilaLixFolder
        {
            get { return mIsRunDirectoryPermissionOnBrilaLixFolder; }
            set { mIsRunDirectoryPermissionOnBrilaLixFolder = value; }
        }

        public bool IsRestoreUserInfoFromTemp
        {
            get { return mIsRestoreUserInfoFromTemp; }
            set { mIsRestoreUserInfoFromTemp = value; }
        }

        public bool IsAddMessagingSupport
        {
            get { return mIsAddMessagingSupport; }
            set { mIsAddMessagingSupport = value; }
        }

        public bool IsLookForPartnerFile
        {
            get { return mIsLookForPartnerFile; }
            set { mIsLookForPartnerFile = value; }
        }

        public bool IsTagTextFilePresentForOem
        {
            get { return mIsTagTextFilePresentForOem; }
            set { mIsTagTextFilePresentForOem = value; }
        }

        public string DesktopShortcutFileName
        {
            get { return mDesktopShortcutFileName; }
            set { mDesktopShortcutFileName = value; }
        }

        public BindingList<string> DeleteDesktopShortcutFileNames
        {
            get { return mDeleteDesktopShortcutFileNames; }
            set { mDeleteDesktopShortcutFileNames = value; }
        }

        public string EnginePreference
        {
            get { return mEnginePreference; }
            set { mEnginePreference = value; }
        }

        public string DNSValue
        {
            get { return mDNSValue; }
            set { mDNSValue = value; }
        }

        public string CustomDPI
        {
            get { return mCustomDPI; }
            set { mCustomDPI = value; }
        }

        public ulong AndroidFeatureBits
        {
            get { return mAndroidFeatureBits; }
            set { mAndroidFeatureBits = value; }
        }

        public ulong AppsOEMFeaturesBits
        {
            get { return mAppsOEMFeaturesBits; }
            set { mAppsOEMFeaturesBits = value; }
        }

        public ulong WindowsOEMFeatures
        {
            get { return mWindowsOEMFeatures; }
            set { mWindowsOEMFeatures = value; }
        }
    }
}
