/*
 * Gathers installer diagnostics into a temporary folder, zips it and returns the archive path. It
 * also exposes install-event entry points: synchronous ones, and asynchronous ones that run the
 * synchronous call on a new thread. CollectGuestAndHostInfo fills %TEMP%\InstallFailData from the
 * HKLM registry key it exports and reads, directory listings of the install and data folders,
 * per-VM bstk files, Manager folders and installer logs. It then hands the folder to CreateZip,
 * which archives it with HD-zip.exe and deletes it. DeleteFile is shared by both steps so that
 * stale outputs from an earlier run are removed before new copies are made.
 */
using BrilaLix.renviNo.Common;
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading;
                                      
namespace BrilaLix.renviNo.InstallerUtils
{ 
    public class  InstallationalStats
    {
        /// <summary>
        /// Convenience overload that passes null for the installer properties.
        /// </summary>
        public static void SendInstallEventAsync(string type, string status, string vmName)
        {
            SendInstallEventAsync(type, status, null, vmName);
        }

        /// <summary>
        /// Each call starts its own new thread and returns at once, so the caller gets no result
        /// and cannot tell when the event has been handled. The thread is not marked as background,
        /// so by .NET default it is a foreground thread and process exit waits for it.
        /// </summary>
        public static void SendInstallEventAsync(string type, string status, InstallerProperties installerProperties, string vmName)
        {
            Thread t = new Thread(() =>
            {
                // This log line is written from the new thread, not from the caller's thread.
                Logger.Info("Starting sendInstallEvent async");
                SendInstallEvent(type, status, installerProperties, vmName);
            });

            t.Start();
        }

        /// <summary>
        /// Synchronous counterpart of the overload above, again passing null properties.
        /// </summary>
        public static void SendInstallEvent(string type, string status, string vmName)
        {
            SendInstallEvent(type, status, null, vmName);
        }

        public static void SendInstallEvent(string type, string status, InstallerProperties installerProperties, string vmName)
        {
        }

        public static void ReportFailure(int retCode, InstallerProperties installerProperties, string vmName)
        {
        }

        /// <summary>
        /// Gathers registry exports, directory listings, bstk files, manager data and logs into
        /// %TEMP%\InstallFailData, then packs that folder into %TEMP%\InstallFailData.zip with the
        /// HD-zip.exe beside the program, and returns the .zip path. If the folder cannot be
        /// prepared, it returns the folder path instead. Each step runs in its own try, so one
        /// failed step does not stop the rest.
        /// </summary>
        public static string CollectGuestAndHostInfo(InstallerProperties installerProperties, string tag, bool uploadZip)
        {
            Logger.Info("CreateZipFile start for tag : " + tag);
            // Both the working folder and the archive sit directly in the temp directory, side by
            // side, so CreateZip can delete the folder after moving the archive out of it.
            string tempDirPath = Path.GetTempPath();
            // The program's base directory is used only to find HD-zip.exe in CreateZip.
            string binDir = AppDomain.CurrentDomain.BaseDirectory;
            string zipDir = Path.Combine(tempDirPath, "InstallFailData");
            string zipPath = Path.Combine(tempDirPath, "InstallFailData.zip");

            try
            {
                Logger.Info("Creating zip directory");
                if (!Directory.Exists(zipDir))
                {
                    Directory.CreateDirectory(zipDir);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to create zip directory at : " + zipDir + " ... Err : " + e.ToString());
                // If the folder cannot be created, the method returns the folder path and never
                // attempts a zip.
                return zipDir;
            }

            // Most output names carry the tag, so tag "error" yields InstallDirList_error.txt. The
            // installer log file and the "Installer Logs" folder do not carry it.
            string engineInstallDirListPath = Path.Combine(zipDir, "InstallDirList_" + tag + ".txt");
            string engineDataDirListPath = Path.Combine(zipDir, "DataDirList_" + tag + ".txt");
            string oldEngineDataDirListPath = Path.Combine(zipDir, "OldDataDirList_" + tag + ".txt");
            string engineRegPath = Path.Combine(zipDir, "HKLMBrilaLix_" + tag + ".txt");
            string clientRegPath = Path.Combine(zipDir, "HKLMBrilaLixGP_" + tag + ".txt");
            string bstkCorePath = Path.Combine(zipDir, "BstkCore_" + tag + ".log");
            string managerDirPath = Path.Combine(zipDir, "Manager_" + tag);
            string oldManagerDirPath = Path.Combine(zipDir, "OldManager_" + tag);
            string installerLogDirPath = Path.Combine(zipDir, "Installer Logs");
            string engineInstallerLogPath = Path.Combine(zipDir, "engineinstaller.log");

            try
            {
                // Stale outputs are removed first, because later File.Copy calls without overwrite
                // would throw on an existing target. A single file that cannot be deleted aborts
                // the whole collection, and the method returns the folder path.
                if (!DeleteFile(engineInstallDirListPath) || !DeleteFile(engineDataDirListPath) || !DeleteFile(engineRegPath)
                    || !DeleteFile(clientRegPath) || !DeleteFile(bstkCorePath) || !DeleteFile(engineInstallerLogPath) 
                    || !DeleteFile(oldEngineDataDirListPath))
                {
                    return zipDir;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to delete previous file... Err : " + e.ToString());
                return zipDir;
            }

            // The key is relative to HKLM. It is both exported below and read for InstallDir and
            // DataDir.
            string clientRegKeyPath = "Software\\BrilaLix";

            try
            {
                Logger.Info("Extracting engine registry to : " + engineRegPath);
                // This builds reg.exe arguments such as EXPORT HKLM\Software\BrilaLix
                // "<zipDir>\HKLMBrilaLix_error.txt". The quotes keep paths with spaces intact.
                string cmd = string.Format("EXPORT HKLM\\{0} \"{1}\"", clientRegKeyPath, engineRegPath);
                // The call sits in its own try, so a failed export does not stop the listings that
                // follow.
                Utils.RunCmdNoLog("reg.exe", cmd);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to extract engine registry... Err : " + e.ToString());
            }

            try
            {
                Logger.Info("Extracting client registry to : " + clientRegPath);
                // The second export uses Strings.ClientRegistry32BitPath, also under HKLM, and
                // writes to the HKLMBrilaLixGP file.
                string cmd = string.Format("EXPORT HKLM\\{0} \"{1}\"", Strings.ClientRegistry32BitPath, clientRegPath);
                Utils.RunCmdNoLog("reg.exe", cmd);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to extract client registry... Err : " + e.ToString());
            }

            try
            {
                Logger.Info("Fetching directory listing of installDir");
                string installDir = null;

                // When the key is absent, installDir stays null and no listing is written.
                using (RegistryKey bstKey = Registry.LocalMachine.OpenSubKey(clientRegKeyPath))
                {
                    if (bstKey != null)
                    {
                        installDir = (string)bstKey.GetValue("InstallDir", null);
                    }
                    else
                    {
                        Logger.Info("InstallDir registry does not exists...maybe fresh install");
                    }
                }

                // The dir listing runs only for a non-empty value naming an existing folder.
                if (!string.IsNullOrEmpty(installDir) && Directory.Exists(installDir))
                {
                    string cmd = string.Format("/c dir \"{0}\"", installDir);
                    Utils.RunCmdNoLog("cmd", cmd, engineInstallDirListPath, true);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to fetch directory listing of InstallDir... Err : " + e.ToString());
            }

            try
            {
                Logger.Info("Fetching directory listing of datadir");
                string dataDir = null;
                string oldDataDir = null;

                using (RegistryKey bstKey = Registry.LocalMachine.OpenSubKey(clientRegKeyPath))
                {
                    if (bstKey != null)
                    {
                        dataDir = (string)bstKey.GetValue("DataDir", null);
                    }
                    else
                    {
                        Logger.Info("DataDir registry does not exists...maybe fresh install");
                    }
                }

                // The ".old" sibling is derived only for tag "error", compared case-insensitively.
                // For example, "D:\Data\" has its trailing slash trimmed and becomes
                // "D:\Data.old".
                if (!string.IsNullOrEmpty(dataDir) && tag.Equals("error", StringComparison.InvariantCultureIgnoreCase))
                {
                    oldDataDir = dataDir.TrimEnd(new char[] { '\\' }).TrimEnd(new char[] { '/' });
                    oldDataDir = string.Format("{0}.old", oldDataDir);
                }

                Logger.Error("Data dir path is : " + dataDir + " and old data dir is : " + oldDataDir);

                if (!string.IsNullOrEmpty(dataDir) && Directory.Exists(dataDir))
                {
                    string cmd = string.Format("/c dir \"{0}\"", dataDir);
                    Utils.RunCmdNoLog("cmd", cmd, engineDataDirListPath, true);
                }

                // The old folder is listed to its own file, OldDataDirList_<tag>.txt.
                if (!string.IsNullOrEmpty(oldDataDir) && Directory.Exists(oldDataDir) && tag.Equals("error", StringComparison.InvariantCultureIgnoreCase))
                {
                    string cmd = string.Format("/c dir \"{0}\"", oldDataDir);
                    Utils.RunCmdNoLog("cmd", cmd, oldEngineDataDirListPath, true);
                }

                string[] vmList = null;

                // If the Config subkey is missing, bstKey is null and GetValue throws. A VmList
                // value that is not a string array makes the cast throw instead. Both cases land
                // in the empty catch, and the list falls back to {"Android"}.
                using (RegistryKey bstKey = Registry.LocalMachine.OpenSubKey(string.Format("{0}\\Config", clientRegKeyPath)))
                {
                    try
                    {
                        vmList = (string[])bstKey.GetValue("VmList");
                    }
                    catch { }

                    if (vmList == null)
                    {
                        vmList = new string[] { "Android" };
                    }
                }


                foreach (string vmName in vmList)
                {
                    // If DataDir was absent, dataDir is null and Path.Combine throws
                    // ArgumentNullException. The outer catch then ends this whole step, including
                    // the Manager copies, while the installer-log copy and zipping still run.
                    string androidPath = Path.Combine(dataDir, vmName);
                    if (Directory.Exists(androidPath))
                    {
                        string cmd = string.Format("/c dir \"{0}\" /s", androidPath);
                        Utils.RunCmdNoLog("cmd", cmd, engineDataDirListPath, true);
                    }

                    // The call happens even when the VM folder is missing; CopyBstkFile then finds
                    // no source and copies nothing.
                    CopyBstkFile(tag, zipDir, vmName, androidPath);

                    // The old-data steps need tag "error" and an existing ".old" folder.
                    if (tag.Equals("error", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(oldDataDir) && Directory.Exists(oldDataDir))
                    {
                        string oldAndroidPath = Path.Combine(oldDataDir, vmName);
                        if (Directory.Exists(oldAndroidPath))
                        {
                            string cmd = string.Format("/c dir \"{0}\" /s", oldAndroidPath);
                            Utils.RunCmdNoLog("cmd", cmd, oldEngineDataDirListPath, true);
                        }

                        if (tag.Equals("error", StringComparison.InvariantCultureIgnoreCase))
                        {
                            CopyBstkFile(tag, zipDir, vmName, oldAndroidPath, "Old");
                        }

                        // Equals here is case-sensitive, so only a VM named exactly "Android"
                        // contributes. This old-folder log is the only source of
                        // BstkCore_<tag>.log, copied with overwrite.
                        if (vmName.Equals("Android"))
                        {
                            string oldBstkCorePath = Path.Combine(oldAndroidPath, "Logs\\BstkCore.log");
                            if (File.Exists(oldBstkCorePath))
                            {
                                try
                                {
                                    File.Copy(oldBstkCorePath, bstkCorePath, true);
                                }
                                catch (Exception e)
                                {
                                    Logger.Info("Failed to copy bstkcore file for tag : " + tag + "... Err : " + e.ToString());
                                }
                            }
                        }
                    }
                }

                // The current Manager folder is listed recursively and copied as a whole into
                // Manager_<tag> inside the zip folder.
                string dataManagerDirPath = Path.Combine(dataDir, "Manager");
                if (Directory.Exists(dataManagerDirPath))
                {
                    string cmd = string.Format("/c dir \"{0}\" /s", dataManagerDirPath);
                    Utils.RunCmdNoLog("cmd", cmd, engineDataDirListPath, true);

                    try
                    {
                        Logger.Info("Copying manager directory path");
                        Utils.CopyRecursive(dataManagerDirPath, managerDirPath);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Could not copy manager dir... Err : + " + e.ToString());
                    }
                }

                // Same handling for the old data folder, whose Manager goes to OldManager_<tag>.
                if (tag.Equals("error", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(oldDataDir) && Directory.Exists(oldDataDir))
                {
                    string oldDataManagerDirPath = Path.Combine(oldDataDir, "Manager");
                    if (Directory.Exists(oldDataManagerDirPath))
                    {
                        string cmd = string.Format("/c dir \"{0}\" /s", oldDataManagerDirPath);
                        Utils.RunCmdNoLog("cmd", cmd, oldEngineDataDirListPath, true);

                        try
                        {
                            Logger.Info("Copying manager directory path");
                            Utils.CopyRecursive(oldDataManagerDirPath, oldManagerDirPath);
                        }
                        catch (Exception e)
                        {
                            Logger.Error("Could not copy manager dir... Err : + " + e.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to fetch directory listing of DataDir... Err : " + e.ToString());
            }

            try
            {
                Logger.Info("Copying installer log file");
                // A null installerProperties or LogFilePath throws here and is only logged. The
                // copy does not overwrite, so it relies on the earlier delete of
                // engineInstallerLogPath.
                File.Copy(installerProperties.LogFilePath, engineInstallerLogPath);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to copy installer log file path... Err : " + e.ToString());
            }

            // The LocalAppData BrilaLix logs are gathered only when an upload is requested.
            if (uploadZip)
            {
                try
                {
                    Logger.Info("Copying installer logs directory from LocalAppData BrilaLix folder");
                    string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string logDirPath = Path.Combine(appDataFolder, "BrilaLix");
                    if (Directory.Exists(logDirPath))
                    {
                        Utils.CopyRecursive(logDirPath, installerLogDirPath);
                    }
                }
                catch (Exception e)
                {
                    Logger.Info("Failed in copying installer logs directory... Err : " + e.ToString());
                }
            }

            // CreateZip deletes the collected folder once it has finished.
            CreateZip(binDir, zipDir, zipPath);
            Logger.Info("CreateZipFile end for tag : " + tag);
            // zipPath is returned even if CreateZip failed, so a caller must check that the file
            // exists.
            return zipPath;
        }

        /// <summary>
        /// Copies a VM's bstk file into the zip folder as
        /// &lt;prefix&gt;&lt;vmName&gt;_&lt;tag&gt;.bstk. For example, prefix "Old", vmName
        /// "Android" and tag "error" give OldAndroid_error.bstk.
        /// </summary>
        private static void CopyBstkFile(string tag, string zipDirectory, string vmName, string androidPath, string prefix = null)
        {
            string androidBstkPath = Path.Combine(androidPath, "Android.bstk");
            string bstkPath = Path.Combine(androidPath, vmName + ".bstk");
            string zipAndroidBstkPath = Path.Combine(zipDirectory, vmName + "_" + tag + ".bstk");

            if (!string.IsNullOrEmpty(prefix))
            {
                zipAndroidBstkPath = Path.Combine(zipDirectory, prefix + vmName + "_" + tag + ".bstk");
            }

            // Nothing is copied when a stale target cannot be deleted. The copy below does not
            // overwrite and would otherwise throw.
            if (DeleteFile(zipAndroidBstkPath))
            {
                // Android.bstk is preferred over <vmName>.bstk. For the VM "Android", both paths
                // name the same file.
                if (File.Exists(androidBstkPath))
                {
                    try
                    {
                        File.Copy(androidBstkPath, zipAndroidBstkPath);
                    }
                    catch (Exception e)
                    {
                        Logger.Info("Failed to copy bstk file for tag : " + tag + "... Err : " + e.ToString());
                    }
                }
                else if (File.Exists(bstkPath))
                {
                    try
                    {
                        File.Copy(bstkPath, zipAndroidBstkPath);
                    }
                    catch (Exception e)
                    {
                        Logger.Info("Failed to copy bstk file for tag : " + tag + "... Err : " + e.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Temporarily changes the process-wide current directory, because HD-zip is given relative
        /// names. Other threads see this change while it lasts. The finally block restores the
        /// directory, then deletes zipDir, the folder that was archived, whether or not
        /// zipping succeeded.
        /// </summary>
        private static void CreateZip(string binDir, string zipDir, string zipPath)
        {
            Logger.Info("Creating zip start");
            // The caller's current directory is saved so the finally block can put it back.
            String curdir = Environment.CurrentDirectory;
            Environment.CurrentDirectory = zipDir;
            Logger.Info("current dir : " + Environment.CurrentDirectory);
            Logger.Info("zip file path : " + zipDir);
            Logger.Info("zip file name : " + zipPath);
            try
            {
                string hdZip = Path.Combine(binDir, "HD-zip.exe");
                // HD-zip receives only relative names, so archive.zip is created inside zipDir,
                // the current directory, which is the folder being archived.
                Utils.RunCmd(hdZip, "-r archive.zip *");
                if (File.Exists(zipPath))
                {
                    // File.Move throws when the destination exists, so an older archive is removed
                    // first.
                    File.Delete(zipPath);
                }
                // The relative "archive.zip" resolves against zipDir, which is still the current
                // directory here.
                File.Move("archive.zip", zipPath);
                File.SetAttributes(zipPath, FileAttributes.Normal);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to create zip... Err : " + e.ToString());
            }
            finally
            {
                // The directory is restored before the delete, so the process no longer has zipDir
                // as its current directory when removing it.
                Environment.CurrentDirectory = curdir;
                try
                {
                    // The recursive delete also removes archive.zip if the move never happened.
                    // Any failure here is ignored.
                    Directory.Delete(zipDir, true);
                }
                catch
                { }
            }

            Logger.Info("Creating zip end");
        }

        /// <summary>
        /// Returns true when the file is absent or was deleted, and false only when File.Delete
        /// threw.
        /// </summary>
        private static bool DeleteFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch
                {
                    return false;
                }
                return true;
            }
            return true;
        }

    }
}
