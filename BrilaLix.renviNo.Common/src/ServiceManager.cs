/*
 * Install and InstallKernelDriver differ only in the type, start mode and image-path form they
 * hand to CreateService, which refuses a name already present and then writes the entry's values;
 * Uninstall deletes the entry with all its subkeys.
 */
using System;
using Microsoft.Win32;

namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// Registers services and kernel drivers in the service database, the key
    /// HKLM\SYSTEM\CurrentControlSet\Services\&lt;name&gt;. Failures throw; the callers catch.
    /// </summary>
    public static class ServiceManager
    {
        private const string ServicesKeyPath = @"SYSTEM\CurrentControlSet\Services";
        private const int SERVICE_KERNEL_DRIVER = 1;
        private const int SERVICE_WIN32_OWN_PROCESS = 0x10;
        private const int SERVICE_DEMAND_START = 3;
        private const int SERVICE_AUTO_START = 2;
        private const int SERVICE_ERROR_NORMAL = 1;

        public static void Install(string name, string displayName, string exePath)
        {
            Logger.Info("Installing service {0} from {1}", name, exePath);
            // Quoted so a path with spaces, such as one under Program Files, reads as one image
            // path; the service starts automatically.
            CreateService(name, displayName, SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, "\"" + exePath + "\"");
        }

        public static void InstallKernelDriver(string name, string displayName, string sysPath)
        {
            Logger.Info("Installing kernel driver {0} from {1}", name, sysPath);
            // The \??\ prefix turns the Win32 path into an NT object path; the driver starts on
            // demand.
            CreateService(name, displayName, SERVICE_KERNEL_DRIVER, SERVICE_DEMAND_START, @"\??\" + sysPath);
        }

        public static void Uninstall(string name, bool isKernelDriver)
        {
            Logger.Info("Uninstalling {0} {1}", isKernelDriver ? "kernel driver" : "service", name);
            // DeleteSubKeyTree throws ArgumentException when the entry does not exist, so an
            // absent name fails rather than passing.
            Registry.LocalMachine.DeleteSubKeyTree(ServicesKeyPath + @"\" + name);
        }

        private static void CreateService(string name, string displayName, int type, int start, string imagePath)
        {
            // Opened read-only just to test for an existing entry, so an earlier registration is
            // never overwritten.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKeyPath + @"\" + name))
            {
                if (key != null)
                {
                    throw new InvalidOperationException("The service " + name + " already exists");
                }
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesKeyPath + @"\" + name))
            {
                key.SetValue("Type", type);
                key.SetValue("Start", start);
                key.SetValue("ErrorControl", SERVICE_ERROR_NORMAL);
                key.SetValue("ImagePath", imagePath);
                key.SetValue("DisplayName", displayName);
            }
        }
    }
}
