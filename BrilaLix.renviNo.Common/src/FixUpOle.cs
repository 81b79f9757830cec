using System;
using System.IO;
using Microsoft.Win32;

namespace BrilaLix.renviNo.Common
{
    public static class FixUpOle
    {
        // The type library of OLE Automation (stdole2.tlb).
        private const string OleAutomationTypeLibKey = @"TypeLib\{00020430-0000-0000-C000-000000000046}\2.0\0\win32";

        /// <summary>
        /// Checks that OLE Automation is registered in HKCR and that its type library file exists.
        /// </summary>
        public static bool FixOle()
        {
            Logger.Info("Checking the OLE Automation registration");
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(OleAutomationTypeLibKey))
            {
                if (key == null)
                {
                    Logger.Error("OLE Automation type library is not registered");
                    return false;
                }
                string typeLibPath = Environment.ExpandEnvironmentVariables((string)key.GetValue("", ""));
                Logger.Info("OLE Automation type library : " + typeLibPath);
                return File.Exists(typeLibPath);
            }
        }
    }
}
