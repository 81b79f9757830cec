using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;

namespace BrilaLix.renviNo.Common
{
    public static class Utils
    {
        // The HTTP ports of the product's agent and frontend servers.
        private static readonly int[] sHttpPorts = new int[] { 2861, 2862, 2863, 2871, 2872, 2873 };

        public static void CopyRecursive(string srcDir, string dstDir)
        {
            if (!Directory.Exists(dstDir))
            {
                Directory.CreateDirectory(dstDir);
            }
            foreach (string file in Directory.GetFiles(srcDir))
            {
                File.Copy(file, Path.Combine(dstDir, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(srcDir))
            {
                CopyRecursive(dir, Path.Combine(dstDir, Path.GetFileName(dir)));
            }
        }

        /// <summary>
        /// The host's OS name and service pack from the Windows version key, falling back to the
        /// runtime's platform, and its bitness as "64" or "32". None of them is null.
        /// </summary>
        public static void GetOSInfo(out string osName, out string servicePack, out string bitness)
        {
            string versionKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            osName = (string)Registry.GetValue(versionKey, "ProductName", null) ?? Environment.OSVersion.Platform.ToString();
            servicePack = (string)Registry.GetValue(versionKey, "CSDVersion", null) ?? Environment.OSVersion.ServicePack;
            bitness = IsOs64Bit() ? "64" : "32";
            Logger.Info("OS : {0}, service pack : {1}, bitness : {2}", osName, servicePack, bitness);
        }

        public static bool IsOs64Bit()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// Memory in MB for a VM. The first instance gets a quarter of the physical memory, kept
        /// between 1 and 3 GB; the others get 1 GB.
        /// </summary>
        public static int GetAndroidVMMemory(bool isFirstInstance)
        {
            int defaultMemory = 1024;
            if (!isFirstInstance)
            {
                return defaultMemory;
            }
            try
            {
                long totalMB = (long)(new ComputerInfo().TotalPhysicalMemory / (1024 * 1024));
                return (int)Math.Max(defaultMemory, Math.Min(3072, totalMB / 4));
            }
            catch (Exception ex)
            {
                Logger.Error("Could not read physical memory... Err : " + ex.ToString());
                return defaultMemory;
            }
        }

        /// <summary>
        /// Country codes from the region of lang, or of the host when lang names none. A Chinese
        /// region gets no Google apps (kParamVal), and a partner name selects its own app store
        /// (caSelector). No out string is null.
        /// </summary>
        public static void GetCodesAndCountryInfo(out string subdivCode, out string countryCode2letter, out string countryCode3letter,
            out string caSelector, out string kParamVal, string lang, string userType, string partnerName)
        {
            subdivCode = countryCode2letter = countryCode3letter = "";
            try
            {
                RegionInfo region = RegionInfo.CurrentRegion;
                if (!string.IsNullOrEmpty(lang) && lang.Contains("-"))
                {
                    region = new RegionInfo(lang);
                }
                countryCode2letter = region.TwoLetterISORegionName;
                countryCode3letter = region.ThreeLetterISORegionName;
                subdivCode = region.Name;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not get region info for lang {0}... Err : {1}", lang, ex.ToString());
            }
            caSelector = partnerName ?? "";
            kParamVal = countryCode2letter.Equals("CN", StringComparison.OrdinalIgnoreCase) ? "1" : "";
            Logger.Info("Country codes for user type {0} : {1} {2} {3}", userType, subdivCode, countryCode2letter, countryCode3letter);
        }

        /// <summary>
        /// Asks the host to reserve the product's HTTP ports for every user, in place of any
        /// earlier reservation. True when all succeed.
        /// </summary>
        public static bool ReserveHTTPPorts()
        {
            bool isReserved = true;
            foreach (int port in sHttpPorts)
            {
                string url = string.Format("http://*:{0}/", port);
                RunCmd("netsh", "http delete urlacl url=" + url);
                if (RunCmd("netsh", "http add urlacl url=" + url + " user=Everyone") != 0)
                {
                    Logger.Error("Could not reserve http port {0}", port);
                    isReserved = false;
                }
            }
            return isReserved;
        }

        public static int RunCmd(string prog, string args, string outPath = null)
        {
            Logger.Info("Running {0} {1}", prog, args);
            string output;
            int exitCode = Run(prog, args, out output);
            Logger.Info("{0} exited with {1}, output : {2}", prog, exitCode, output);
            WriteOutput(output, outPath, false);
            return exitCode;
        }

        public static int RunCmdNoLog(string prog, string args, string outPath = null, bool append = false)
        {
            string output;
            int exitCode = Run(prog, args, out output);
            WriteOutput(output, outPath, append);
            return exitCode;
        }

        /// <summary>
        /// Runs prog and waits for it; gives its exit code and output, or -1 when it cannot start.
        /// </summary>
        private static int Run(string prog, string args, out string output)
        {
            output = "";
            try
            {
                // Mono splits the argument line as a shell does, where a backslash escapes the
                // next character, so backslashes are doubled to reach the program as written.
                if (Path.DirectorySeparatorChar == '/')
                {
                    args = args.Replace("\\", "\\\\");
                }
                ProcessStartInfo startInfo = new ProcessStartInfo(prog, args);
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                using (Process process = Process.Start(startInfo))
                {
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Could not run {0}... Err : {1}", prog, ex.Message);
                return -1;
            }
        }

        private static void WriteOutput(string output, string outPath, bool append)
        {
            if (string.IsNullOrEmpty(outPath))
            {
                return;
            }
            if (append)
            {
                File.AppendAllText(outPath, output);
            }
            else
            {
                File.WriteAllText(outPath, output);
            }
        }

        /// <summary>
        /// The product's COM server in the install folder unregisters itself.
        /// </summary>
        public static void DeregisterComComponents(string installDir)
        {
            string comServer = Path.Combine(installDir, Strings.EMULATOR_NAME + "BstkSVC.exe");
            Logger.Info("Deregistering com components of " + comServer);
            if (File.Exists(comServer))
            {
                RunCmd(comServer, "/UnregServer");
            }
        }

        /// <summary>
        /// Converts the sparse images of an old install to VDI files with the product's converter.
        /// True when there is nothing to convert or every conversion succeeds.
        /// </summary>
        public static bool UpgradeAndroidUserData(string oldDataFile, string oldSdCardFile, string newDataVdi, string newSdCardVdi, bool isSilent)
        {
            return ConvertSparseImage(oldDataFile, newDataVdi, isSilent) & ConvertSparseImage(oldSdCardFile, newSdCardVdi, isSilent);
        }

        private static bool ConvertSparseImage(string sparseFile, string vdiFile, bool isSilent)
        {
            if (!File.Exists(sparseFile))
            {
                return true;
            }
            string converter = Path.Combine(RegistryManager.Instance.InstallDir, Strings.EMULATOR_NAME + "HD-SparseToVdi.exe");
            return RunCmd(converter, string.Format("\"{0}\" \"{1}\"{2}", sparseFile, vdiFile, isSilent ? " -s" : "")) == 0;
        }
    }
}
