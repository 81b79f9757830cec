/*
 * Keeps the product's install facts and settings as registry values, one per property, each read
 * and written through RegistryValues under HKLM by its own property name. Instance builds the
 * single RegistryManager on first use and at once calls ReInit with the stored VM list, so mVmKeys
 * holds a VmRegistryKeys for each VM before any caller sees it. Nothing is cached: every getter
 * opens the key again and every setter creates the key when missing.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

using BrilaLix.renviNo.VmInstanceCommon;

namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// The product's values in HKLM. Install values stand at the base key, settings under Config,
    /// and each VM's values under Guests\&lt;vm&gt;, reached through mVmKeys.
    /// </summary>
    public class RegistryManager : RegistryValues
    {
        private static RegistryManager sInstance;
        /// <summary>
        /// Relative to HKLM, since RegistryValues opens every path under Registry.LocalMachine;
        /// RegistrySymlinkUtils also builds its link target from it.
        /// </summary>
        private string mBaseKeyPath = @"Software\BrilaLix";

        // Indexing with a VM name that ReInit was not given throws KeyNotFoundException.
        public Dictionary<string, VmRegistryKeys> mVmKeys = new Dictionary<string, VmRegistryKeys>();

        public static RegistryManager Instance
        {
            get
            {
                if (sInstance == null)
                {
                    sInstance = new RegistryManager();
                    // ReInit follows construction so mVmKeys is filled from the stored list; with
                    // no Config key or no VmList value that list is {"Android"}, giving one entry
                    // for Software\BrilaLix\Guests\Android.
                    sInstance.ReInit(sInstance.VmList);
                }
                return sInstance;
            }
        }

        public string BaseKeyPath
        {
            get { return mBaseKeyPath; }
        }

        private string ConfigKeyPath
        {
            get { return mBaseKeyPath + @"\Config"; }
        }

        public string[] VmList
        {
            // Reads the multi-string value VmList; the default array applies only when the key or
            // the value is missing.
            get { return Get(ConfigKeyPath, new string[] { "Android" }); }
            // Writing the list leaves mVmKeys as it was; ReInit must be called with the new list
            // for the per-VM keys to follow.
            set { Set(ConfigKeyPath, value); }
        }

        public void ReInit(string[] vmList)
        {
            // string.Join throws on a null array, so vmList must not be null.
            Logger.Info("Reinitialising registry manager for vms : " + string.Join(",", vmList));
            // A new dictionary replaces the old one, so names left out of vmList lose their entry
            // and a name listed twice keeps one. Example: {"Android", "Android_1"} gives keys
            // under Software\BrilaLix\Guests\Android and Guests\Android_1.
            mVmKeys = new Dictionary<string, VmRegistryKeys>();
            foreach (string vmName in vmList)
            {
                mVmKeys[vmName] = new VmRegistryKeys(mBaseKeyPath + @"\Guests\" + vmName);
            }
        }

        /// <summary>
        /// Gives the built-in users group access to the base key: full control when isFullAccess
        /// is true, read and write otherwise. A registry that refuses ACLs is logged and passed.
        /// </summary>
        public void SetAccessPermissions(bool isFullAccess)
        {
            Logger.Info("Setting access permissions on {0}, full access : {1}", mBaseKeyPath, isFullAccess);
            try
            {
                // Opened writable for SetAccessControl. A missing base key gives null here, and
                // the resulting exception is caught below like any other, so the method does not
                // throw.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(mBaseKeyPath, true))
                {
                    // ReadKey | WriteKey lets users read, set values and create subkeys, but
                    // unlike FullControl it grants no ChangePermissions, TakeOwnership or Delete.
                    RegistryRights rights = isFullAccess ? RegistryRights.FullControl : (RegistryRights.ReadKey | RegistryRights.WriteKey);
                    RegistrySecurity security = key.GetAccessControl();
                    // The SID comes from its well-known type, so the group matches whatever its
                    // local name is; ContainerInherit with PropagationFlags.None marks the rule
                    // for subkeys as well as this key.
                    security.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), rights,
                        InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                    // The rule sits only in the local RegistrySecurity object until this call
                    // writes it to the key.
                    key.SetAccessControl(security);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Could not set access permissions on registry, continuing... Err : " + ex.ToString());
            }
        }

        /// <summary>
        /// Each property stores a value named after itself through CallerMemberName, so InstallDir
        /// is HKLM\Software\BrilaLix\InstallDir; renaming a property renames the value and leaves
        /// what earlier installs wrote unread. Strings default to null.
        /// </summary>
        public string InstallDir
        {
            get { return Get<string>(BaseKeyPath, null); }
            set { Set(BaseKeyPath, value); }
        }

        public string DataDir
        {
            get { return Get<string>(BaseKeyPath, null); }
            set { Set(BaseKeyPath, value); }
        }

        public string UserDefinedDir
        {
            get { return Get<string>(BaseKeyPath, null); }
            set { Set(BaseKeyPath, value); }
        }

        public string LogDir
        {
            get { return Get<string>(BaseKeyPath, null); }
            set { Set(BaseKeyPath, value); }
        }

        public string InstallPlatform
        {
            get { return Get<string>(BaseKeyPath, null); }
            set { Set(BaseKeyPath, value); }
        }

        public string Version
        {
            get { return Get<string>(BaseKeyPath, null); }
            set { Set(BaseKeyPath, value); }
        }

        /// <summary>
        /// Set stores an int as a DWORD, and the getter gives 0 when the key or value is missing;
        /// Get casts the stored object to int, so the value must be a DWORD.
        /// </summary>
        public int VersionMajor
        {
            get { return Get(BaseKeyPath, 0); }
            set { Set(BaseKeyPath, value); }
        }

        public int VersionMinor
        {
            get { return Get(BaseKeyPath, 0); }
            set { Set(BaseKeyPath, value); }
        }

        public int VersionPatch
        {
            get { return Get(BaseKeyPath, 0); }
            set { Set(BaseKeyPath, value); }
        }

        public int VersionBuild
        {
            get { return Get(BaseKeyPath, 0); }
            set { Set(BaseKeyPath, value); }
        }

        public string UserGuid
        {
            get { return Get<string>(BaseKeyPath, null); }
            set { Set(BaseKeyPath, value); }
        }

        public string SystemGuid
        {
            get { return Get<string>(BaseKeyPath, null); }
            set { Set(BaseKeyPath, value); }
        }

        /// <summary>
        /// Read as an int and compared with 0 because Set writes true as DWORD 1 and false as 0;
        /// any nonzero DWORD, such as 2, reads as true.
        /// </summary>
        public bool IsUpgrade
        {
            get { return Get(BaseKeyPath, 0) != 0; }
            set { Set(BaseKeyPath, value); }
        }

        /// <summary>
        /// Within this class the simple name Oem means this string property, not the Oem type, so
        /// that type must be named with its namespace here.
        /// </summary>
        public string Oem
        {
            get { return Get<string>(BaseKeyPath, null); }
            set { Set(BaseKeyPath, value); }
        }

        public string CampaignName
        {
            get { return Get<string>(BaseKeyPath, null); }
            set { Set(BaseKeyPath, value); }
        }

        public string RegisteredEmail
        {
            get { return Get<string>(BaseKeyPath, null); }
            set { Set(BaseKeyPath, value); }
        }

        public string Token
        {
            get { return Get<string>(BaseKeyPath, null); }
            set { Set(BaseKeyPath, value); }
        }

        public bool IsPremium
        {
            get { return Get(BaseKeyPath, 0) != 0; }
            set { Set(BaseKeyPath, value); }
        }

        /// <summary>
        /// From here on values sit under Config, so Host is HKLM\Software\BrilaLix\Config\Host.
        /// </summary>
        public string Host
        {
            get { return Get<string>(ConfigKeyPath, null); }
            set { Set(ConfigKeyPath, value); }
        }

        public string Host2
        {
            get { return Get<string>(ConfigKeyPath, null); }
            set { Set(ConfigKeyPath, value); }
        }

        public int TroubleshooterDuration
        {
            get { return Get(ConfigKeyPath, 0); }
            set { Set(ConfigKeyPath, value); }
        }

        public int TroubleshooterFrequency
        {
            get { return Get(ConfigKeyPath, 0); }
            set { Set(ConfigKeyPath, value); }
        }

        public int SystemInfoStats2
        {
            get { return Get(ConfigKeyPath, 0); }
            set { Set(ConfigKeyPath, value); }
        }

        public int SystemStats
        {
            get { return Get(ConfigKeyPath, 0); }
            set { Set(ConfigKeyPath, value); }
        }

        public int GlLegacyTransportConfig
        {
            get { return Get(ConfigKeyPath, 0); }
            set { Set(ConfigKeyPath, value); }
        }

        public int GlPlusTransportConfig
        {
            get { return Get(ConfigKeyPath, 0); }
            set { Set(ConfigKeyPath, value); }
        }

        public int SendBotsCheckStats
        {
            get { return Get(ConfigKeyPath, 0); }
            set { Set(ConfigKeyPath, value); }
        }

        public string CurrentEngine
        {
            get { return Get<string>(ConfigKeyPath, null); }
            set { Set(ConfigKeyPath, value); }
        }

        public string EnginePreference
        {
            get { return Get<string>(ConfigKeyPath, null); }
            set { Set(ConfigKeyPath, value); }
        }

        public int IsTimelineStatsEnabled
        {
            get { return Get(ConfigKeyPath, 0); }
            set { Set(ConfigKeyPath, value); }
        }

        public int Features
        {
            get { return Get(ConfigKeyPath, 0); }
            set { Set(ConfigKeyPath, value); }
        }

        public int FeaturesHigh
        {
            get { return Get(ConfigKeyPath, 0); }
            set { Set(ConfigKeyPath, value); }
        }

        public string DeviceCaps
        {
            get { return Get<string>(ConfigKeyPath, null); }
            set { Set(ConfigKeyPath, value); }
        }

        public bool GLES3
        {
            get { return Get(ConfigKeyPath, 0) != 0; }
            set { Set(ConfigKeyPath, value); }
        }

        public int LogRotatorBacklogCount
        {
            get { return Get(ConfigKeyPath, 0); }
            set { Set(ConfigKeyPath, value); }
        }

        public int LogRotatorMaxSize
        {
            get { return Get(ConfigKeyPath, 0); }
            set { Set(ConfigKeyPath, value); }
        }

        /// <summary>
        /// A multi-string value; null when missing, not an empty array.
        /// </summary>
        public string[] LogRotatorRules
        {
            get { return Get<string[]>(ConfigKeyPath, null); }
            set { Set(ConfigKeyPath, value); }
        }

        public int LogRotatorInterval
        {
            get { return Get(ConfigKeyPath, 0); }
            set { Set(ConfigKeyPath, value); }
        }

        public string UpdaterManifestUrl
        {
            get { return Get<string>(ConfigKeyPath, null); }
            set { Set(ConfigKeyPath, value); }
        }
    }
}
