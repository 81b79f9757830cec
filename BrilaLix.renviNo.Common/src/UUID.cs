using System;
using Microsoft.Win32;

namespace BrilaLix.renviNo.Common
{
    public static class UUID
    {
        // Kept beside the base key, so the GUID outlives the wipe of the product's registry that
        // comes before CreateRegistry.
        private const string GuidBackupKeyPath = @"Software\BrilaLixGuid";
        private const string GuidValueName = "UserGuid";

        /// <summary>
        /// Gives the GUID of an earlier install, from the registry or else from its backup, or a
        /// new one (isNewGuid), and keeps it in the backup.
        /// </summary>
        public static void GetGuidAndMakeBackup(out string guid, out bool isNewGuid)
        {
            guid = RegistryManager.Instance.UserGuid;
            if (string.IsNullOrEmpty(guid))
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(GuidBackupKeyPath))
                {
                    guid = key == null ? null : (string)key.GetValue(GuidValueName, null);
                }
            }
            isNewGuid = string.IsNullOrEmpty(guid);
            if (isNewGuid)
            {
                guid = Guid.NewGuid().ToString();
            }
            Logger.Info("Guid : {0}, new : {1}", guid, isNewGuid);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(GuidBackupKeyPath))
            {
                key.SetValue(GuidValueName, guid);
            }
        }
    }
}
