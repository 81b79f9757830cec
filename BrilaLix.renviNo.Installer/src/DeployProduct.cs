/*
 * Installs the product by running a fixed sequence of steps reported through a BackgroundWorker:
 * it stops a running instance (outside upgrades), places the program and data folders, and
 * rebuilds the registry. It then sets up a registry symlink, a firewall rule, driver files and
 * services, migrates upgrade data, and finishes with shortcuts, ports, directory permissions and
 * an uninstall entry. StartDeployment drives the sequence and returns 0, or the exit code of the
 * first step that aborts. The CreateBrilalixRegistry object built in the registry step is used
 * again later for the APK handler and autorun entries. Several steps run only when the matching
 * Oem singleton flag is set.
 */
using System;
using System.ComponentModel;
using BrilaLix.renviNo.Common;
using System.IO;
using BrilaLix.renviNo.InstallerUtils;
using System.Diagnostics;

namespace BrilaLix.renviNo.Installer
{
    class DeployProduct
    {
        InstallerProperties installerProperties;
        BackgroundWorker bwInstallProduct;
        /// <summary>
        /// Assigned only in StartDeployment's registry step, so it is null until that step runs;
        /// later steps in the same method call it again.
        /// </summary>
        CreateBrilalixRegistry createBrilalixRegistry;

        /// <summary>
        /// ReportProgress is called on this worker, so it must have WorkerReportsProgress enabled
        /// or BackgroundWorker throws InvalidOperationException.
        /// </summary>
        public DeployProduct(BackgroundWorker bwInstallProduct, InstallerProperties installerProperties)
        {
            this.bwInstallProduct = bwInstallProduct;
            this.installerProperties = installerProperties;
        }

        /// <summary>
        /// Steps that are not required (the OLE fixup and the HD-UnRegRegCom run) only log their
        /// failures; the copy, registry, symlink, driver, service, upgrade, port and control panel
        /// steps abort the run.
        /// </summary>
        public int StartDeployment()
        {
            // In an upgrade the running instance is left alone here.
            if (!installerProperties.IsUpgradeScenario)
            {
                // Only quit BrilaLix if there is any
                InstallerUtils.InstallerUtils.QuitBrilalixHard();
            }

            if (Oem.Instance.IsAddMessagingSupport)
            {
                InstallerUtils.InstallerUtils.AddMessagingSupport();
            }

            // The percentages sent through the run rise 35, 50, 55, 65, 90, and the state argument
            // is the stage's enum name as text.
            bwInstallProduct.ReportProgress(35, InstallerStages.CopyingBrilalixEnvironment.ToString());
            if (!CopyBrilalixFilesAndData())
            {
                return (int)ExitCodes.ExitCode.CopyingFilesFailed;
            }

            bwInstallProduct.ReportProgress(50, InstallerStages.ConfiguringBrilalixEnvironment.ToString());

            // Existing registry data is deleted and RegistryManager is reinitialised with the VM
            // list before the keys are recreated, so the new values come from installerProperties
            // and are not merged with old ones.
            InstallerUtils.InstallerUtils.DeleteBrilalixRegistry();
            RegistryManager.Instance.ReInit(installerProperties.VmList);
            createBrilalixRegistry = new CreateBrilalixRegistry(installerProperties);
            if (!createBrilalixRegistry.CreateRegistry(installerProperties))
            {
                return (int)ExitCodes.ExitCode.TokenAndTagSettingFailed;
            }

            Logger.Info("Creating Symlink for registries");
            try
            {
                Logger.Info("calling method SymlinkCreator");
                // The symlink is created only when absent. Any exception from the check or the
                // creation aborts with SymlinkCreationFailed.
                if (!RegistrySymlinkUtils.IsSymlinkPresent())
                    RegistrySymlinkUtils.SymlinkCreator();
            }
            catch (Exception ex)
            {
                Logger.Error("Caught exception when creating symlink abort installation, err:{0}", ex.ToString());
                return (int)ExitCodes.ExitCode.SymlinkCreationFailed;
            }
            Logger.Info("Successfully Created Symlink");

            bwInstallProduct.ReportProgress(55, InstallerStages.ReadingRegistryInformation.ToString());

            // The rule of this name is removed before it is added again for HD-Player.exe, with
            // the emulator-name prefix, in the install directory.
            InstallerUtils.InstallerUtils.RemoveFirewallRule(Strings.BrilalixServiceString);
            InstallerUtils.InstallerUtils.AddFirewallRuleForPlusService(Strings.BrilalixServiceString,
                Path.Combine(installerProperties.InstallDir, Strings.EMULATOR_NAME + "HD-Player.exe"));

            // Runs after the file copy because the driver files are read from the amd64 or x86
            // subfolder of InstallDir.
            int SetupHDPlusDriverFilesRes = SetupHDPlusDriverFiles();
            if (SetupHDPlusDriverFilesRes != 0)
            {
                Logger.Info("SetupHDPlusDriverFiles failed, returning with error code {0}", SetupHDPlusDriverFilesRes);
                return SetupHDPlusDriverFilesRes;
            }

            BrilalixServices brilalixServices = new BrilalixServices(installerProperties);
            int ServiceRes = brilalixServices.InstallServices();
            if (ServiceRes != 0)
            {
                Logger.Info("Install Service method failed, returning with error code", ServiceRes);
                return ServiceRes;
            }

            // The user data of the previous install is carried over once the new Android.bstk exists.
            if (installerProperties.IsUpgradeScenario && !new UpgradeWithLatestBstkFileStructure().HandleUpgrade(installerProperties))
            {
                return (int)ExitCodes.ExitCode.UpgradeFailed;
            }

            // Both a false result and an exception from the OLE fixup are only logged, and
            // installation continues.
            try
            {
                if (FixUpOle.FixOle())
                    Logger.Info("Oleaut Validation successful");
                else
                    Logger.Info("Oleaut Validation failed.. continuing anyway");
            }
            catch (Exception ex)
            {
                Logger.Error("Failed in fixup ole... Err : " + ex.ToString());
            }

            try
            {
                Logger.Info("starting process unregregcom");
                // Runs HD-UnRegRegCom.exe from the install directory without a window and blocks
                // until it exits. Its exit code is logged but not checked.
                using (Process p = new Process())
                {
                    p.StartInfo.FileName = Path.Combine(installerProperties.InstallDir, Strings.EMULATOR_NAME + "HD-UnRegRegCom.exe");
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.Start();
                    p.WaitForExit();
                    Logger.Info("exit code : " + p.ExitCode);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to execute process unregregcom... Err : " + ex.ToString());
            }


            bwInstallProduct.ReportProgress(65, InstallerStages.InstallingBrilalixComponents.ToString());

            BSData bsData = new BSData();

            bwInstallProduct.ReportProgress(90, InstallerStages.CreatingBrilalixWindowsEntries.ToString());
            CreateBrilalixResources createBrilalixResources = new CreateBrilalixResources();
            // When BrilaLix.exe is in the install directory, only the game manager shortcuts and
            // icons are created. Otherwise the general resources are created from the install and
            // data directories.
            if (File.Exists(Path.Combine(installerProperties.InstallDir, "BrilaLix.exe")))
            {
                createBrilalixResources.CreateGameManagerShortcutsAndIcons(installerProperties.InstallDir);
            }
            else
            {
                createBrilalixResources.CreateResources(installerProperties.InstallDir, installerProperties.DataDir);
            }
            // Depends on createBrilalixRegistry having been set by the registry step earlier in
            // this method.
            createBrilalixRegistry.SetApkHandlerOpenWithRegistry();

            Logger.Info("Registering ports");
            if (!Utils.ReserveHTTPPorts())
            {
                return (int)ExitCodes.ExitCode.PortRegistrationFailed;
            }
            Logger.Info("Successfully registered ports");

            // CommonApplicationData is typically C:\ProgramData, giving
            // C:\ProgramData\BrilaLixSetup. It is created if missing, before the permissions step
            // that may change its access rights.
            string programdataCommonPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            string setupDir = Path.Combine(programdataCommonPath, "BrilaLixSetup");
            Logger.Info("the path of setupDir is {0}", setupDir);
            if (!Directory.Exists(setupDir))
            {
                Logger.Info("Setup directory does not exists creating it");
                Directory.CreateDirectory(setupDir);
            }

            // The setup and data directories are opened to Everyone, while the install directory
            // gets AllUsers permissions.
            if (Oem.Instance.IsRunDirectoryPermissionOnBrilaLixFolder)
            {
                Logger.Info("Setting directory permission for: {0}", setupDir);
                InstallerUtils.InstallerUtils.ModifyDirectoryPermissionsForEveryone(setupDir);

                Logger.Info("Setting directory permission for: {0}", installerProperties.DataDir);
                InstallerUtils.InstallerUtils.ModifyDirectoryPermissionsForEveryone(installerProperties.DataDir);

                Logger.Info("Setting AllUsers directory permission for: {0}", installerProperties.InstallDir);
                InstallerUtils.InstallerUtils.ModifyDirectoryPermissionsForAllUsers(installerProperties.InstallDir);
            }
            else
            {
                Logger.Info("not running Directory permission");
            }
            if (Oem.Instance.IsCreateControlPanelUninstallEntry)
            {
                //Just in case.
                Logger.Info("Deleting control panel registry just in case it still exists");
                // Any existing control panel and MSI entries are removed first, so the new entry
                // replaces them. Only a failed creation aborts the run.
                InstallerUtils.InstallerUtils.DeleteControlPanelRegistry();
                InstallerUtils.InstallerUtils.DeleteMSIEntryInRegistryIfExists();
                if (!InstallerUtils.InstallerUtils.CreateControlPanelRegistry())
                {
                    return (int)ExitCodes.ExitCode.ControlPanelRegistryCreationFailed;
                }
            }
            else
            {
                Logger.Info("Not creating ControlPanel Registry");
            }

            if (Oem.Instance.IsKeepAgentAlive)
            {
                createBrilalixRegistry.SetAutorunReg();
            }

            Logger.Info("returning succss exit code");
            return 0;
        }

        /// <summary>
        /// Copies every top-level file of the architecture folder (amd64 on a 64-bit OS, x86
        /// otherwise) into InstallDir, overwriting existing files. Files whose names contain "Win7"
        /// are copied only when the OS name contains "7" or "XP", and "Win10" files only when it
        /// contains neither. The marker is dropped from the target name. Returns 0, or
        /// HDPlusPreReqCopyFailed when a copy fails twice.
        /// </summary>
        private int SetupHDPlusDriverFiles()
        {
            string OsName, Sp, Bit;
            Utils.GetOSInfo(out OsName, out Sp, out Bit);
            string driverFilesDir;
            if (Utils.IsOs64Bit())
            {
                Logger.Info("64 bit system");
                driverFilesDir = Path.Combine(installerProperties.InstallDir, "amd64");
            }
            else
            {
                Logger.Info("32 bit system");
                driverFilesDir = Path.Combine(installerProperties.InstallDir, "x86");
            }

            DirectoryInfo driverDir = new DirectoryInfo(driverFilesDir);
            string fileName;
            foreach (FileInfo file in driverDir.GetFiles())
            {
                fileName = file.Name;
                // Example: "fooWin7.sys" on an OS named "Windows 7" is copied as "foo.sys", but on
                // "Windows 10" it is skipped. Files with neither marker are copied under their own
                // name.
                if (fileName.Contains("Win7"))
                {
                    if (!(OsName.Contains("7") || OsName.Contains("XP")))
                    {
                        continue;
                    }

                    fileName = fileName.Replace("Win7", "");
                }

                else if (fileName.Contains("Win10"))
                {
                    if ((OsName.Contains("7") || OsName.Contains("XP")))
                    {
                        continue;
                    }

                    fileName = fileName.Replace("Win10", "");
                }

                else if (fileName.Contains("BstkSVC.exe"))
                {
                    // Any name containing BstkSVC.exe is replaced entirely by the
                    // emulator-name-prefixed service name.
                    fileName = Strings.EMULATOR_NAME + "BstkSVC.exe";
                }

                // A failed copy is retried once with the same call. Only a second failure returns
                // an error, and files already copied are left in place.
                try
                {
                    file.CopyTo(Path.Combine(installerProperties.InstallDir, fileName), true);
                }
                catch (Exception ex)
                {
                    Logger.Info("Error in move: Copying instead.." + ex.Message);

                    try
                    {
                        file.CopyTo(Path.Combine(installerProperties.InstallDir, fileName), true);
                    }
                    catch (Exception ex1)
                    {
                        Logger.Info("Exception in file copy: {0}", ex1.ToString());
                        return (int)ExitCodes.ExitCode.HDPlusPreReqCopyFailed;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Takes the source program and data folders from Configs. Both must exist before anything
        /// is placed, and the program folder goes to InstallDir before the data folder goes to
        /// DataDir. Any exception is logged and gives false, which StartDeployment turns into
        /// CopyingFilesFailed.
        /// </summary>
        private bool CopyBrilalixFilesAndData()
        {
            try
            {
                Logger.Info("Assigning BrilaLix Environment");
                string filesPath = Configs.getProgramDir();
                string dataPath = Configs.getProgramDataDir();

                Logger.Info("the value of filespath is -->{0} and dataPath is -->{1}", filesPath, dataPath);

                if (Oem.Instance.IsLookForPartnerFile)
                {
                    // The relative name resolves against the current working directory, which the
                    // not-found message logs. The file's content is only logged.
                    string partnerFile = "TGP.txt";
                    if (File.Exists(partnerFile))
                    {
                        Logger.Info("TGP file Content: {0}", File.ReadAllText(partnerFile));
                    }
                    else
                    {
                        Logger.Info("Could not find the file: {0}\\{1}", Directory.GetCurrentDirectory(), partnerFile);
                    }
                }

                if (!Directory.Exists(filesPath) || !Directory.Exists(dataPath))
                {
                    Logger.Error("ProgramFiles or ProgramData folder does not exist in along with installer");
                    return false;
                }

                if (!CopyBrilalixFolder(filesPath, installerProperties.InstallDir))
                {
                    return false;
                }

                if (!CopyBrilalixFolder(dataPath, installerProperties.DataDir))
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Error Occured, Err: {0}", ex.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Places srcDir at dstDir. Paths that are equal after trimming trailing backslashes are
        /// left as they are and return true. The comparison is case-sensitive, so "C:\X" and
        /// "c:\x\" count as different.
        /// </summary>
        public bool CopyBrilalixFolder(string srcDir, string dstDir)
        {
            if (String.Compare(srcDir.TrimEnd('\\'), dstDir.TrimEnd('\\')) != 0)
            {
                Logger.Info("the srcDir {0} and dstDir {1} have different path", srcDir, dstDir);
                // Roots are compared case-insensitively. For the same root the result of
                // MoveDirectory is returned; for different roots the tree is copied. Example:
                // "D:\pkg\ProgramFiles" to "C:\Program Files\X" has roots D:\ and C:\, so it is
                // copied.
                if (String.Compare(Directory.GetDirectoryRoot(srcDir), Directory.GetDirectoryRoot(dstDir), true) == 0)
                {
                    Logger.Info("Moving srcDir {0} to dstDir {1}", srcDir, dstDir);
                    return InstallerUtils.InstallerUtils.MoveDirectory(srcDir, dstDir);
                }
                else
                {
                    Logger.Info("The srcDir {0} and dstDir {1} have separate root Dirs copying instead of moving", srcDir, dstDir);
                    // The copy result is not checked, so this branch returns true unless
                    // CopyRecursive throws.
                    Utils.CopyRecursive(srcDir, dstDir);
                }
            }
            else
            {
                Logger.Info("the srcDir {0} and dstDir {1} are exactly same path not doing anything", srcDir, dstDir);
            }
            return true;
        }
    }
}
