/*
 * Holds OEM settings in private fields set only by their initializers and read through getter-only
 * properties of one shared instance, so every reader sees the same defaults: no installer UI, a
 * Control Panel uninstall entry, engine preference "plus" and all feature masks at 0. Instance
 * builds the object on its first read and returns that same object afterwards.
 */
using System.ComponentModel;

namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// The OEM settings that the installer reads, with the defaults of a silent install.
    /// </summary>
    public class Oem
    {
        /// <summary>
        /// Null until Instance is first read; after that it is never replaced.
        /// </summary>
        private static Oem sInstance;

        /// <summary>
        /// The name the OEM property returns; it equals the product name in Strings.EMULATOR_NAME.
        /// </summary>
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
        /// <summary>
        /// The getter hands out this one list object, so items a caller adds are seen by every
        /// later reader.
        /// </summary>
        private BindingList<string> mDeleteDesktopShortcutFileNames = new BindingList<string>();
        private string mEnginePreference = "plus";
        /// <summary>
        /// Empty strings rather than null, so callers can use them without a null check.
        /// </summary>
        private string mDNSValue = "";
        private string mCustomDPI = "";
        /// <summary>
        /// All masks are 0, so Features.IsFeatureEnabled, which tests (WindowsOEMFeatures &amp;
        /// feature) == feature, is false for any nonzero feature: 0 &amp; 0x4 is 0, not 0x4.
        /// </summary>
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
        }

        public bool IsShowUIDuringInstallationUninstallation
        {
            get { return mIsShowUIDuringInstallationUninstallation; }
        }

        public bool IsCreateControlPanelUninstallEntry
        {
            get { return mIsCreateControlPanelUninstallEntry; }
        }

        public bool IsKeepAgentAlive
        {
            get { return mIsKeepAgentAlive; }
        }

        public bool IsRunDirectoryPermissionOnBrilaLixFolder
        {
            get { return mIsRunDirectoryPermissionOnBrilaLixFolder; }
        }

        public bool IsRestoreUserInfoFromTemp
        {
            get { return mIsRestoreUserInfoFromTemp; }
        }

        public bool IsAddMessagingSupport
        {
            get { return mIsAddMessagingSupport; }
        }

        public bool IsLookForPartnerFile
        {
            get { return mIsLookForPartnerFile; }
        }

        public bool IsTagTextFilePresentForOem
        {
            get { return mIsTagTextFilePresentForOem; }
        }

        public string DesktopShortcutFileName
        {
            get { return mDesktopShortcutFileName; }
        }

        public BindingList<string> DeleteDesktopShortcutFileNames
        {
            get { return mDeleteDesktopShortcutFileNames; }
        }

        public string EnginePreference
        {
            get { return mEnginePreference; }
        }

        public string DNSValue
        {
            get { return mDNSValue; }
        }

        public string CustomDPI
        {
            get { return mCustomDPI; }
        }

        public ulong AndroidFeatureBits
        {
            get { return mAndroidFeatureBits; }
        }

        public ulong AppsOEMFeaturesBits
        {
            get { return mAppsOEMFeaturesBits; }
        }

        public ulong WindowsOEMFeatures
        {
            get { return mWindowsOEMFeatures; }
        }
    }
}
