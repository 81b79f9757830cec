using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// Reads and writes values under HKLM, each named after the property that calls it. An int is
    /// stored as a DWORD, a bool as 0 or 1, a string[] as a multi-string.
    /// </summary>
    public class RegistryValues
    {
        protected static T Get<T>(string keyPath, T defaultValue, [CallerMemberName] string name = null)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                if (key == null)
                {
                    return defaultValue;
                }
                return (T)key.GetValue(name, defaultValue);
            }
        }

        protected static void Set(string keyPath, object value, [CallerMemberName] string name = null)
        {
            if (value is bool)
            {
                value = (bool)value ? 1 : 0;
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue(name, value);
            }
        }
    }
}
