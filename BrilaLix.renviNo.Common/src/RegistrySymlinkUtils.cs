using Microsoft.Win32;

namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// Links the 32-bit registry view of the product key to the base key. The managed registry
    /// API makes no link keys, so the link is a key whose SymbolicLinkValue names its target.
    /// </summary>
    public static class RegistrySymlinkUtils
    {
        private const string SymbolicLinkValueName = "SymbolicLinkValue";

        private static string LinkTarget
        {
            get { return @"\REGISTRY\MACHINE\" + RegistryManager.Instance.BaseKeyPath; }
        }

        public static bool IsSymlinkPresent()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Strings.ClientRegistry32BitPath))
            {
                return key != null && LinkTarget.Equals(key.GetValue(SymbolicLinkValueName, null));
            }
        }

        public static void SymlinkCreator()
        {
            Logger.Info("Linking {0} to {1}", Strings.ClientRegistry32BitPath, LinkTarget);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.ClientRegistry32BitPath))
            {
                key.SetValue(SymbolicLinkValueName, LinkTarget);
            }
        }
    }
}
