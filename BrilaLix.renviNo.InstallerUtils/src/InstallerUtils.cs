/*
 * Static helpers for the installer's work on the host machine. Many of them log and return false
 * on failure instead of throwing, so callers branch on the result; the Delete helpers,
 * DeleteMSIEntryInRegistryIfExists, DeleteBrilaLixFolders and the copy fallback in
 * FileMoveThenCopy let exceptions through. Registry backup and restore are paired through
 * BackupKeyPath: BackUpRegistry fills the backup key, RestoreRegistry copies it back and removes
 * it, and DeleteBrilalixRegistry keeps it unless asked to remove it. Shortcuts are written to the
 * all-users desktop, and the start-menu helper copies them from there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;
using IWshRuntimeLibrary;

using BrilaLix.renviNo.Common;

namespace BrilaLix.renviNo.InstallerUtils
{
    /// <summary>
    /// The host-side steps of the installer: shortcuts, processes, registry backup, firewall,
    /// uninstall entry, folder permissions and folder moves.
    /// </summary>
    public static class InstallerUtils
    {
        /// <summary>
        /// 22 and 25 are the Environment.SpecialFolder values CommonStartMenu and
        /// CommonDesktopDirectory, so every shortcut path here is machine-wide, not per user.
        /// </summary>
        const int CSIDL_COMMON_STARTMENU = 22;
        const int CSIDL_COMMON_DESKTOPDIRECTORY = 25;
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE; the product's Control Panel entry is a subkey of it
        /// named after the product.
        /// </summary>
        const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        public static bool sDiskFullFlag = false;

        /// <summary>
        /// The suffix is appended without a separator, so a base key Software\Foo gets
        /// Software\FooBackup, a sibling and not a child. Because of that, DeleteSubKeyTree on the
        /// base key leaves the backup in place, and the recursive copy never descends into its own
        /// destination.
        /// </summary>
        private static string BackupKeyPath(string baseKeyPath)
        {
            return baseKeyPath + "Backup";
        }

        /// <summary>
        /// The CSIDL numbers are the values of Environment.SpecialFolder.
        /// </summary>
        public static string GetFolderPath(int csidl)
        {
            return Environment.GetFolderPath((Environment.SpecialFolder)csidl);
        }

        /// <summary>
        /// WorkingArea leaves out the taskbar, while Bounds is the whole screen. On a 1920x1080
        /// screen with a 40-pixel taskbar at the bottom, width is 1920, height is 1040, and the
        /// resolution is 1920x1080.
        /// </summary>
        public static void GetScreenResolution(out int width, out int height, out int resolutionWidth, out int resolutionHeight)
        {
            width = Screen.PrimaryScreen.WorkingArea.Width;
            height = Screen.PrimaryScreen.WorkingArea.Height;
            resolutionWidth = Screen.PrimaryScreen.Bounds.Width;
            resolutionHeight = Screen.PrimaryScreen.Bounds.Height;
            Logger.Info("Screen {0}x{1}, resolution {2}x{3}", width, height, resolutionWidth, resolutionHeight);
        }

        /// <summary>
        /// Uses the Windows Script Host COM object, and Save writes the .lnk over any file already
        /// at shortcutFile. Any exception is logged and returned as false, and callers use that
        /// result to decide whether to copy the shortcut into the start menu.
        /// </summary>
        public static bool CreateShortcut(string targetPath, string shortcutFile, string iconLocation)
        {
            Logger.Info("Creating shortcut {0} to {1}", shortcutFile, targetPath);
            try
            {
                WshShell shell = new WshShell();
                IWshShortcut shortcut = shell.CreateShortcut(shortcutFile);
                shortcut.TargetPath = targetPath;
                shortcut.IconLocation = iconLocation;
                shortcut.Save();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not create shortcut {0}... Err : {1}", shortcutFile, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Copies the desktop shortcut, given by its name or full path, into the product's
        /// start-menu folder.
        /// </summary>
        public static bool CreateStartMenuShortcut(string desktopShortcut)
        {
            try
            {
                // Path.Combine returns a rooted desktopShortcut unchanged, so a bare name and a
                // full path both reach the same desktop file.
                string shortcutFile = Path.Combine(GetFolderPath(CSIDL_COMMON_DESKTOPDIRECTORY), desktopShortcut);
                string startMenuDir = Path.Combine(GetFolderPath(CSIDL_COMMON_STARTMENU), "Programs", Strings.EMULATOR_NAME);
                Logger.Info("Creating start menu shortcut of {0} in {1}", shortcutFile, startMenuDir);
                // CreateDirectory does nothing when the folder already exists, and the copy
                // overwrites, so a rerun replaces the start-menu shortcut. If the desktop shortcut
                // is missing, the copy throws and the method returns false.
                Directory.CreateDirectory(startMenuDir);
                System.IO.File.Copy(shortcutFile, Path.Combine(startMenuDir, Path.GetFileName(shortcutFile)), true);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not create start menu shortcut... Err : " + ex.ToString());
                return false;
            }
        }

        public static void DeleteStartLauncherShortcut(string shortcutName)
        {
            DeleteFileIfExists(Path.Combine(GetFolderPath(CSIDL_COMMON_DESKTOPDIRECTORY), shortcutName));
        }

        public static void DeleteStartMenuShortcut(string relativePath)
        {
            DeleteFileIfExists(Path.Combine(GetFolderPath(CSIDL_COMMON_STARTMENU), relativePath));
        }

        /// <summary>
        /// A missing file is not an error; failures of File.Delete itself, such as a locked file,
        /// go to the caller.
        /// </summary>
        private static void DeleteFileIfExists(string path)
        {
            if (System.IO.File.Exists(path))
            {
                Logger.Info("Deleting " + path);
                System.IO.File.Delete(path);
            }
        }

        /// <summary>
        /// Ends the product's running programs.
        /// </summary>
        public static void QuitBrilalixHard()
        {
            Logger.Info("QuitBrilalixHard start");
            // Names are matched without the .exe extension, and every running process with each
            // name is ended; KillComServer runs after all five.
            string[] names = new string[] { "BrilaLix", Strings.EMULATOR_NAME + "HD-Player", Strings.EMULATOR_NAME + "HD-Agent",
                Strings.EMULATOR_NAME + "HD-RunApp", Strings.EMULATOR_NAME + "HD-ApkHandler" };
            foreach (string name in names)
            {
                KillProcesses(name);
            }
            KillComServer();
        }

        public static void KillComServer()
        {
            KillProcesses(Strings.EMULATOR_NAME + "BstkSVC");
        }

        /// <summary>
        /// Kill is followed by WaitForExit with no timeout, so the call returns only once the
        /// process has exited. A failure on one process, such as one that has already exited, is
        /// logged and the loop continues.
        /// </summary>
        private static void KillProcesses(string name)
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                try
                {
                    Logger.Info("Killing {0} ({1})", name, process.Id);
                    process.Kill();
                    process.WaitForExit();
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not kill {0}... Err : {1}", name, ex.Message);
                }
            }
        }

        /// <summary>
        /// Lets the product show its messages as Windows notifications.
        /// </summary>
        public static void AddMessagingSupport()
        {
            Logger.Info("Adding messaging support");
            try
            {
                // Written under HKEY_CURRENT_USER, so it applies only to the account that runs the
                // installer. CreateSubKey opens the key if it already exists, and the int value is
                // stored as a DWORD.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\" + Strings.EMULATOR_NAME))
                {
                    key.SetValue("Enabled", 1);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Could not add messaging support... Err : " + ex.ToString());
            }
        }

        public static void DeleteBrilalixRegistry()
        {
            DeleteBrilalixRegistry(false, RegistryManager.Instance.BaseKeyPath);
        }

        /// <summary>
        /// Deletes the product key and its 32-bit link; the backup key too when isDeleteBackup.
        /// </summary>
        public static void DeleteBrilalixRegistry(bool isDeleteBackup, string baseKeyPath)
        {
            Logger.Info("Deleting registry {0}, backup too : {1}", baseKeyPath, isDeleteBackup);
            // With throwOnMissingSubKey false, absent keys are a no-op, so this can run on a
            // machine without the product.
            Registry.LocalMachine.DeleteSubKeyTree(baseKeyPath, false);
            Registry.LocalMachine.DeleteSubKeyTree(Strings.ClientRegistry32BitPath, false);
            if (isDeleteBackup)
            {
                Registry.LocalMachine.DeleteSubKeyTree(BackupKeyPath(baseKeyPath), false);
            }
        }

        /// <summary>
        /// Copies the product key to its backup key, replacing an earlier backup.
        /// </summary>
        public static bool BackUpRegistry(string baseKeyPath)
        {
            Logger.Info("Backing up registry " + baseKeyPath);
            try
            {
                // CopyRegistryKey only adds and overwrites, so the old backup is removed first;
                // otherwise values deleted from the product key since the last backup would
                // survive in it. A missing product key makes the copy throw, which returns false.
                Registry.LocalMachine.DeleteSubKeyTree(BackupKeyPath(baseKeyPath), false);
                CopyRegistryKey(baseKeyPath, BackupKeyPath(baseKeyPath));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not back up registry... Err : " + ex.ToString());
                return false;
            }
        }

        public static bool BackUpRegistryExists(string baseKeyPath)
        {
            // OpenSubKey returns null for an absent key, and a using block accepts null.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BackupKeyPath(baseKeyPath)))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Copies the backup key back to the product key, then drops the backup and gives users
        /// access to the key again. False when there is no backup or the copy fails.
        /// </summary>
        public static bool RestoreRegistry(string baseKeyPath, bool isFullAccess)
        {
            Logger.Info("Restoring registry " + baseKeyPath);
            try
            {
                if (!BackUpRegistryExists(baseKeyPath))
                {
                    Logger.Error("No registry backup to restore");
                    return false;
                }
                // Copying over the current key overwrites matching values but leaves any values
                // and subkeys that exist only in the current key.
                CopyRegistryKey(BackupKeyPath(baseKeyPath), baseKeyPath);
                // This overload throws on a missing key, but the check above has already confirmed
                // that the backup exists.
                Registry.LocalMachine.DeleteSubKeyTree(BackupKeyPath(baseKeyPath));
                RegistryManager.Instance.SetAccessPermissions(isFullAccess);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not restore registry... Err : " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Copies the values with their registry kinds, then recurses into each subkey by full
        /// path. For example, when the source A\B holds subkey C, the next call copies A\B\C to
        /// dst\C.
        /// </summary>
        private static void CopyRegistryKey(string srcKeyPath, string dstKeyPath)
        {
            using (RegistryKey src = Registry.LocalMachine.OpenSubKey(srcKeyPath))
            using (RegistryKey dst = Registry.LocalMachine.CreateSubKey(dstKeyPath))
            {
                foreach (string name in src.GetValueNames())
                {
                    // Passing GetValueKind keeps a DWORD a DWORD instead of storing it as a
                    // string, and GetValueNames includes the unnamed default value.
                    dst.SetValue(name, src.GetValue(name), src.GetValueKind(name));
                }
                foreach (string subKey in src.GetSubKeyNames())
                {
                    CopyRegistryKey(srcKeyPath + @"\" + subKey, dstKeyPath + @"\" + subKey);
                }
            }
        }

        public static void AddFirewallRuleForPlusService(string ruleName, string programPath)
        {
            Logger.Info("Adding firewall rule {0} for {1}", ruleName, programPath);
            // For rule R and program C:\p.exe the arguments are: advfirewall firewall add rule
            // name="R" dir=in action=allow program="C:\p.exe" enable=yes. The quotes keep a path
            // with spaces together as one argument.
            string args = string.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow program=\"{1}\" enable=yes", ruleName, programPath);
            Utils.RunCmd("netsh", args);
        }

        public static void RemoveFirewallRule(string ruleName)
        {
            Logger.Info("Removing firewall rule " + ruleName);
            // netsh deletes every rule with this name, so duplicates left by repeated adds are
            // removed too.
            Utils.RunCmd("netsh", string.Format("advfirewall firewall delete rule name=\"{0}\"", ruleName));
        }

        /// <summary>
        /// The product's entry in Control Panel's list of programs.
        /// </summary>
        public static bool CreateControlPanelRegistry()
        {
            Logger.Info("Creating control panel registry");
            try
            {
                // The install folder is read from the registry, so the product's InstallDir value
                // must be written before this runs.
                string installDir = RegistryManager.Instance.InstallDir;
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKeyPath + @"\" + Strings.EMULATOR_NAME))
                {
                    key.SetValue("DisplayName", Strings.EMULATOR_NAME);
                    key.SetValue("DisplayVersion", ClientVersion.VERSION);
                    key.SetValue("Publisher", Strings.EMULATOR_NAME);
                    key.SetValue("InstallLocation", installDir);
                    key.SetValue("DisplayIcon", Path.Combine(installDir, "ProductLogo.ico"));
                    // The path is quoted so that an install folder with spaces still parses as one
                    // program path.
                    key.SetValue("UninstallString", "\"" + Path.Combine(installDir, Strings.EMULATOR_NAME + "HD-Uninstaller.exe") + "\"");
                    // NoModify and NoRepair set to 1 hide the Change and Repair options in the
                    // list of installed programs.
                    key.SetValue("NoModify", 1);
                    key.SetValue("NoRepair", 1);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not create control panel registry... Err : " + ex.ToString());
                return false;
            }
        }

        public static void DeleteControlPanelRegistry()
        {
            Logger.Info("Deleting control panel registry");
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKeyPath + @"\" + Strings.EMULATOR_NAME, false);
        }

        /// <summary>
        /// Deletes the uninstall entries that an MSI package of the product left.
        /// </summary>
        public static void DeleteMSIEntryInRegistryIfExists()
        {
            // CreateSubKey opens the Uninstall key with write access, which DeleteSubKeyTree on
            // its children needs. GetSubKeyNames returns an array, so deleting a subkey inside the
            // loop does not disturb the iteration.
            using (RegistryKey uninstallKey = Registry.LocalMachine.CreateSubKey(UninstallKeyPath))
            {
                foreach (string name in uninstallKey.GetSubKeyNames())
                {
                    bool isProductMsi;
                    using (RegistryKey key = uninstallKey.OpenSubKey(name))
                    {
                        // A DisplayName that is not a string becomes null through as, hence the
                        // null check below.
                        string displayName = key.GetValue("DisplayName", "") as string;
                        // Both conditions must hold: WindowsInstaller is 1, and the display name
                        // begins with the product name under a case-sensitive comparison.
                        isProductMsi = Convert.ToInt32(key.GetValue("WindowsInstaller", 0)) == 1
                            && displayName != null && displayName.StartsWith(Strings.EMULATOR_NAME);
                    }
                    if (isProductMsi)
                    {
                        Logger.Info("Deleting MSI entry " + name);
                        uninstallKey.DeleteSubKeyTree(name);
                    }
                }
            }
        }

        /// <summary>
        /// Everyone (WorldSid) gets full control, inherited by every file and subfolder;
        /// SetFolderPermissions below grants the same.
        /// </summary>
        public static bool ModifyDirectoryPermissionsForEveryone(string dir)
        {
            return ModifyDirectoryPermissions(dir, WellKnownSidType.WorldSid, FileSystemRights.FullControl);
        }

        public static bool ModifyDirectoryPermissionsForAllUsers(string dir)
        {
            // The built-in Users group gets read and execute only.
            return ModifyDirectoryPermissions(dir, WellKnownSidType.BuiltinUsersSid, FileSystemRights.ReadAndExecute);
        }

        public static bool SetFolderPermissions(string dir)
        {
            return ModifyDirectoryPermissionsForEveryone(dir);
        }

        private static bool ModifyDirectoryPermissions(string dir, WellKnownSidType sidType, FileSystemRights rights)
        {
            try
            {
                DirectoryInfo info = new DirectoryInfo(dir);
                DirectorySecurity security = info.GetAccessControl();
                // AddAccessRule adds to the existing rules instead of replacing them;
                // ContainerInherit with ObjectInherit and no propagation flags covers the folder
                // itself, its subfolders and its files.
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sidType, null), rights,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                info.SetAccessControl(security);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not set permissions on {0}... Err : {1}", dir, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Moves srcDir to dstDir, or into it when dstDir already exists.
        /// </summary>
        public static bool MoveDirectory(string srcDir, string dstDir)
        {
            try
            {
                // When dstDir exists, srcDir's contents are merged into it and srcDir is deleted
                // after the copy; otherwise the parent is created and the folder is moved whole.
                // Directory.Move cannot cross volumes, so a move to another volume ends in false.
                if (Directory.Exists(dstDir))
                {
                    Utils.CopyRecursive(srcDir, dstDir);
                    Directory.Delete(srcDir, true);
                }
                else
                {
                    // The trim matters: GetDirectoryName of C:\a\b\ is C:\a\b itself, while after
                    // trimming it is C:\a, the parent that the move needs.
                    Directory.CreateDirectory(Path.GetDirectoryName(dstDir.TrimEnd('\\', '/')));
                    Directory.Move(srcDir, dstDir);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not move {0} to {1}... Err : {2}", srcDir, dstDir, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Puts a backup folder back in place of the folder it was taken from.
        /// </summary>
        public static bool MoveBackUpFoldersToOrigin(string backupDir, string originDir)
        {
            Logger.Info("Moving {0} back to {1}", backupDir, originDir);
            try
            {
                if (Directory.Exists(originDir))
                {
                    // Directory.Move throws when the destination exists, so the current folder is
                    // removed first.
                    Directory.Delete(originDir, true);
                }
                Directory.Move(backupDir, originDir);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not move back {0}... Err : {1}", backupDir, ex.ToString());
                return false;
            }
        }

        public static void FileMoveThenCopy(string srcFile, string dstFile, InstallerProperties installerProperties)
        {
            Logger.Info("Moving {0} to {1} for data dir {2}", srcFile, dstFile, installerProperties.DataDir);
            try
            {
                // File.Move throws when the destination exists, hence the delete first. If the
                // move still fails, the file is copied instead, which leaves srcFile in place, and
                // a failure of that copy goes to the caller.
                DeleteFileIfExists(dstFile);
                System.IO.File.Move(srcFile, dstFile);
            }
            catch (Exception ex)
            {
                Logger.Info("Could not move, copying instead... Err : " + ex.Message);
                System.IO.File.Copy(srcFile, dstFile, true);
            }
        }

        public static void DeleteBrilaLixFolders(string installDir, string dataDir)
        {
            // Missing folders are skipped; each existing folder is deleted with all its contents,
            // and a failure ends the loop with an exception.
            foreach (string dir in new string[] { installDir, dataDir })
            {
                if (Directory.Exists(dir))
                {
                    Logger.Info("Deleting folder " + dir);
                    Directory.Delete(dir, true);
                }
            }
        }

        public static bool InstallLogRotatorService(string installDir)
        {
            try
            {
                ServiceManager.Install(Strings.BstLogRotatorServiceName, Strings.EMULATOR_NAME + " Log Rotator Service",
                    Path.Combine(installDir, Strings.EMULATOR_NAME + "HD-LogRotatorService.exe"));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not install log rotator service... Err : " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// True for ERROR_HANDLE_DISK_FULL (39) and ERROR_DISK_FULL (112).
        /// </summary>
        public static bool IsDiskFull(Exception ex)
        {
            // A Win32 error carried in an HRESULT sits in its low 16 bits: ERROR_DISK_FULL arrives
            // as 0x80070070, and masking leaves 0x70, which is 112.
            int errorCode = ex.HResult & 0xFFFF;
            return errorCode == 39 || errorCode == 112;
        }
    }
}
