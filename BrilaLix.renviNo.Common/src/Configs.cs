using System;
using System.IO;

namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// The product payload folders that ship beside the installer.
    /// </summary>
    public static class Configs
    {
        public static string getProgramDir()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProgramFiles");
        }

        public static string getProgramDataDir()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProgramData");
        }
    }
}
