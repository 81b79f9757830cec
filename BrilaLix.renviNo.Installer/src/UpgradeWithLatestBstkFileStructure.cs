/*
 * Moves virtual machine disk settings from a backup data directory into a freshly installed data
 * directory during an upgrade. HandleUpgrade first rebuilds Manager\BstkGlobal.xml. It then takes
 * one of two routes. When the backup already has Data_0.vdi and no Snapshots folder, it copies
 * every VM folder as is. Otherwise it rebuilds the bstk files: it takes the Data/SDCard entries
 * from the old Android.bstk, points instance bstk files at the default VM's devices, copies
 * snapshot disks out of Snapshots under Data_0-style names, reparents the "_fd" levels and deletes
 * the copied Snapshots folder. Each bstk edit re-saves the file as UTF-16, reads it with
 * XmlSerializer, changes the objects and writes the whole file back as UTF-16; the copied manager
 * file is edited as text instead. An exception that escapes a step ends the upgrade there and
 * HandleUpgrade returns false.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Text;
using System.Globalization;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.InstallerUtils;

namespace BrilaLix.renviNo.Installer
{
    /// <summary>
    /// State is per instance. HandleUpgrade sets mNewDefaultVmDir, mOldDefaultVmDir and
    /// mInstallerProperties before the other steps, and ChangeSnapshotsFileName,
    /// RemoveFdAttachments and HandleUpgradeWithoutFd read them. The public
    /// MakingNewBstkTreeStructure and RemoveFdAttachments therefore depend on HandleUpgrade having
    /// set them on the same instance.
    /// </summary>
    class UpgradeWithLatestBstkFileStructure
    {
        /// <summary>
        /// Set inside HandleUpgrade's try before CopyVBoxManagerFile, which may reach
        /// CreateVBoxManagerFile and hand this object to BrilalixServices; it also supplies
        /// InstallDir for the external tool in RemoveFdAttachments.
        /// </summary>
        InstallerProperties mInstallerProperties;
        /// <summary>
        /// The default VM folder in the new data directory, DataDir\Android; for DataDir D:\Data
        /// this is D:\Data\Android. Snapshot disks are copied here and relative hard-disk Locations
        /// are resolved against it.
        /// </summary>
        public string mNewDefaultVmDir;
        /// <summary>
        /// BackupDataDir\Android; HandleUpgradeWithoutFd reads it to find the old Android.bstk and
        /// Snapshots folder.
        /// </summary>
        public string mOldDefaultVmDir;

        internal bool HandleUpgrade(InstallerProperties installerProperties)
        {
            // These two assignments run before the try, so an exception here reaches the caller
            // instead of turning into a false return.
            mNewDefaultVmDir = Path.Combine(installerProperties.DataDir, "Android");
            mOldDefaultVmDir = Path.Combine(installerProperties.BackupDataDir, "Android");

            try
            {
                Logger.Info("In UpgradeWithLatestBstkFileStructure");
                // Must come before CopyVBoxManagerFile, because CreateVBoxManagerFile reads this
                // field.
                mInstallerProperties = installerProperties;
                CopyVBoxManagerFile(installerProperties.BackupDataDir, installerProperties.DataDir);
                string snapshotsDir = Path.Combine(installerProperties.BackupDataDir, @"Android\Snapshots");
                string dataVdi = Path.Combine(installerProperties.BackupDataDir, @"Android\Data_0.vdi");
                // The branch follows the backup's layout. The rebuild in HandleUpgradeWithoutFd
                // leaves Data_0.vdi-style files in the Android folder and removes Snapshots, so a
                // backup with Data_0.vdi and no Snapshots is copied folder by folder. A backup
                // with a Snapshots folder, or without Data_0.vdi, goes through
                // HandleUpgradeWithoutFd.
                if (!Directory.Exists(snapshotsDir) && File.Exists(dataVdi))
                {
                    string[] vmList = RegistryManager.Instance.VmList;
                    // Each registry VM, "Android" included, is copied from BackupDataDir\<vm> to
                    // DataDir\<vm>; for "Android" the copy does not create the destination folder,
                    // so it has to exist already.
                    foreach (string vm in vmList)
                    {
                        string oldVmPath = Path.Combine(mInstallerProperties.BackupDataDir, vm);
                        string newvmPath = Path.Combine(mInstallerProperties.DataDir, vm);
                        CopyAllFilesForUpgradeWithoutFd(oldVmPath, newvmPath, vm);
                    }
                }
                else
                {
                    string oldVmPath = Path.Combine(installerProperties.BackupDataDir, "Android");
                    string newvmPath = Path.Combine(installerProperties.DataDir, "Android");
                    HandleUpgradeWithoutFd(oldVmPath, newvmPath);
                }

                // Reached only when every step above returned without throwing.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Got exception when handling upgrade ex:{0}", ex.ToString());
                // The static flag lets other installer code see that the failure was a full disk,
                // and the free space of DataDir's drive is logged for the same diagnosis.
                if (InstallerUtils.InstallerUtils.IsDiskFull(ex))
                {
                    DriveInfo driveInfo = new DriveInfo(installerProperties.DataDir);
                    long available = driveInfo.AvailableFreeSpace;
                    Logger.Info("SpaceAvailable is {0} in path {1}", available, installerProperties.DataDir);
                    InstallerUtils.InstallerUtils.sDiskFullFlag = true;
                }

                // A failure in this copy is only logged; the method returns false either way.
                Logger.Info("copying brilalix users file if it exists in local app data to be debugged in full logs");
                try
                {
                    if (File.Exists(Path.Combine(RegistryManager.Instance.DataDir, @"Logs\BrilaLixUsers.log")))
                    {
                        // The users log gets the registry version in its name, e.g.
                        // BrilaLixUsers_<version>.log, and overwrite is on. A repeated failed
                        // upgrade of the same version replaces the earlier copy.
                        File.Copy(Path.Combine(RegistryManager.Instance.DataDir, @"Logs\BrilaLixUsers.log"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), string.Format(CultureInfo.InvariantCulture, @"BrilaLix\BrilaLixUsers_{0}.log", RegistryManager.Instance.Version)), true);
                    }
                }
                catch (Exception exc)
                {
                    Logger.Error("Got exception while copying bsusers file... Err : " + exc.ToString());
                }
                return false;
            }
        }

        /// <summary>
        /// The steps run in a fixed order. First the old Android.bstk's Data/SDCard data goes into
        /// the new one, then each VM's disks are brought over. Next, snapshot files are copied into
        /// the new Snapshots folder before the two tree passes read them through relative
        /// Locations.
        /// </summary>
        private void HandleUpgradeWithoutFd(string oldVmPath, string newvmPath)
        {
            string[] vmList = RegistryManager.Instance.VmList;

            CopyDataSdCardInfoFromOldBstkFile(mOldDefaultVmDir, mNewDefaultVmDir);

            foreach (string vm in vmList)
            {
                // This is an exact, case-sensitive match. The default VM only needs its Data.vdi
                // and SDCard.vdi, since CopyDataSdCardInfoFromOldBstkFile already rewrote its
                // bstk. Any other name, including another casing of Android, takes the instance
                // path.
                if (vm == "Android")
                {
                    CopyDataAndSdCard(mInstallerProperties.BackupDataDir, mInstallerProperties.DataDir, vm);
                    continue;
                }
                // For an instance the bstk must already be in place when
                // RemoveAllMediaRegistryEntryFromAllVm loads it, which CopyInstancesDataFromOld
                // ensures first.
                CopyInstancesDataFromOld(mInstallerProperties.BackupDataDir, mInstallerProperties.DataDir, vm);
                RemoveAllMediaRegistryEntryFromAllVm(mInstallerProperties.DataDir, vm);
            }
            string oldSnapshot = Path.Combine(mOldDefaultVmDir, "Snapshots");
            string newSnapshot = Path.Combine(mNewDefaultVmDir, "Snapshots");
            // If the old Snapshots folder is absent, nothing is copied and no new folder is
            // created.
            CopySnapshotFiles(oldSnapshot, newSnapshot);
            MakingNewBstkTreeStructure(mNewDefaultVmDir, "Android");
            RemoveFdAttachments(mNewDefaultVmDir, "Android");

            // Runs last because ChangeSnapshotsFileName has copied the referenced snapshot disks
            // from this folder into the VM folder under new names.
            RemoveAllFiles(Path.Combine(mNewDefaultVmDir, "Snapshots"));
        }


        /// <summary>
        /// Copies only the top-level files of srcDir, replacing any same-named file in dstDir;
        /// subfolders are not copied. A failure on one file is logged and the loop moves on, so a
        /// partial copy is not reported to the caller.
        /// </summary>
        private void CopyBstkFileTreeFromOld(string srcDir, string dstDir)
        {
            string[] srcFiles = Directory.GetFiles(srcDir);
            if (!Directory.Exists(dstDir))
            {
                Directory.CreateDirectory(dstDir);
            }

            foreach (string fileName in srcFiles)
            {
                // The test is a case-sensitive substring match on the full path, so a folder name
                // containing fastboot, Prebundled or Root also excludes every file in it.
                if (fileName.Contains("fastboot") || fileName.Contains("Prebundled") || fileName.Contains("Root"))
                {
                    continue;
                }
                string dstPath = Path.Combine(dstDir, Path.GetFileName(fileName));
                Logger.Info("Copy: " + fileName + " -> " + dstPath);
                try
                {
                    if (File.Exists(dstPath))
                        File.Delete(dstPath);
                    File.Copy(fileName, dstPath);
                }
                catch (Exception ex)
                {
                    Logger.Error("Exception when copying " + fileName);
                    Logger.Error(ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds the Data.sparsefs and SDCard.sparsefs paths in the backup Android folder and the
        /// Data.vdi and SDCard.vdi paths in the new one, and lets Utils.UpgradeAndroidUserData do
        /// the conversion.
        /// </summary>
        private void ConvertSparseFsToVdiIfExists(string backupDataDir, string newDataDir)
        {
            //Try to convert sparsefs to vdi in VDI files existted.
            string vmdir = Path.Combine(backupDataDir, "Android");
            string newvmDir = Path.Combine(newDataDir, "Android");
            Logger.Info("the vmdir is {0} and newvmDir is {1}", vmdir, newvmDir);
            string newdataVdi = Path.Combine(newvmDir, "Data.vdi");
            string newSdCardVdi = Path.Combine(newvmDir, "SDCard.vdi");
            string oldSparseFsDataFile = Path.Combine(vmdir, "Data.sparsefs");
            string oldSparseFsSdFile = Path.Combine(vmdir, "SDCard.sparsefs");
            // A false return becomes an exception with a fixed message, so a caller's catch sees
            // the failure.
            if (!Utils.UpgradeAndroidUserData(oldSparseFsDataFile, oldSparseFsSdFile, newdataVdi, newSdCardVdi, false))
            {
                Logger.Error("Error in converting sparsefs to vdi");
                throw new Exception("could not convert sparsefs to vdi");
            }
        }

        /// <summary>
        /// Replaces the new install's BstkGlobal.xml. It is copied from the backup when there is
        /// one; otherwise it is built from the installed template with an entry for each
        /// non-Android VM.
        /// </summary>
        private void CopyVBoxManagerFile(string backupDataDir, string dataDir)
        {
            Logger.Info("In CopyVBoxManagerFile");
            string bstkGlobalFile = Path.Combine(dataDir, @"Manager\BstkGlobal.xml");
            string backUpbstkGlobalFile = Path.Combine(backupDataDir, @"Manager\BstkGlobal.xml");
            if (!File.Exists(backUpbstkGlobalFile))
            {
                CreateVBoxManagerFile(backupDataDir, dataDir);
            }
            else
            {
                Logger.Info("Copying BstkGlobal.xml file from {0} to {1}", backUpbstkGlobalFile, bstkGlobalFile);
                // Overwrite is on, so the backup copy replaces the file the new install placed.
                File.Copy(backUpbstkGlobalFile, bstkGlobalFile, true);
                string text = File.ReadAllText(bstkGlobalFile);
                // Renames references for instances whose backup bstk was still named Android.bstk.
                // For vm Android_1, the text Android_1\Android.bstk becomes
                // Android_1\Android_1.bstk, matching the file CopyInstancesDataFromOld writes. The
                // name test ignores case, but Replace is an ordinal, case-sensitive text match.
                foreach (string vmName in RegistryManager.Instance.VmList)
                {
                    if (!vmName.Equals("Android", StringComparison.OrdinalIgnoreCase))
                    {
                        string oldBstkFileName = Path.Combine(vmName, "Android.bstk");
                        string newBstkFileName = Path.Combine(vmName, vmName + ".bstk");
                        text = text.Replace(oldBstkFileName, newBstkFileName);
                    }
                }
                // Written back as UTF-16 with a byte order mark, the encoding every writer in this
                // class uses.
                using (StreamWriter sw = new StreamWriter(bstkGlobalFile, false, Encoding.Unicode))
                {
                    sw.Write(text);
                    sw.Flush();
                }
            }
        }
        /// <summary>
        /// Works on whole objects: a matching old entry replaces the new one, UUID and children
        /// included. Only the new top-level disks with Location exactly Data.vdi or SDCard.vdi are
        /// swapped, and on the second storage controller only the devices on ports "1" and "2".
        /// With several old matches the last one wins; with none the new entry stays. Both files
        /// need at least two storage controllers, otherwise the index throws. Only the new
        /// Android.bstk is written.
        /// </summary>
        private void CopyDataSdCardInfoFromOldBstkFile(string oldVmPath, string newvmPath)
        {
            string newAndroidBstkFile = Path.Combine(newvmPath, "Android.bstk");
            string oldAndroidBstkFile = Path.Combine(oldVmPath, "Android.bstk");

            InstallerUtils.VirtualBox vBoxConfigNew = GetVirtualBoxSerialisedObject(newAndroidBstkFile);
            InstallerUtils.VirtualBox vBoxConfigOld = GetVirtualBoxSerialisedObject(oldAndroidBstkFile);

            List<HardDisk> lHardDisksNew = vBoxConfigNew.Machine.MediaRegistry.HardDisks.HardDisk;
            List<HardDisk> lHardDisksOld = vBoxConfigOld.Machine.MediaRegistry.HardDisks.HardDisk;
            for (int i = 0; i < lHardDisksNew.Count; i++)
            {
                if (lHardDisksNew[i].Location == "Data.vdi" || lHardDisksNew[i].Location == "SDCard.vdi")
                {
                    for (int j = 0; j < lHardDisksOld.Count; j++)
                    {
                        if (lHardDisksOld[j].Location == lHardDisksNew[i].Location)
                        {
                            // Replacing rather than merging carries the old disk's Uuid and its
                            // snapshot children, which the later tree passes walk.
                            lHardDisksNew[i] = lHardDisksOld[j];
                        }
                    }
                }
            }

            List<StorageController> lStorageControllersNew = vBoxConfigNew.Machine.StorageControllers.StorageController;
            List<StorageController> lStorageControllersOld = vBoxConfigOld.Machine.StorageControllers.StorageController;

            // Index 1 is the second storage controller in file order; ports are compared as
            // strings.
            List<AttachedDevice> lAttachedDevicesNew = lStorageControllersNew[1].AttachedDevice;

            for (int i = 0; i < lAttachedDevicesNew.Count; i++)
            {
                if (lAttachedDevicesNew[i].Port == "1" || lAttachedDevicesNew[i].Port == "2")
                {
                    List<AttachedDevice> lOldAttachedDevices = lStorageControllersOld[1].AttachedDevice;
                    for (int j = 0; j < lOldAttachedDevices.Count; j++)
                    {
                        if (lOldAttachedDevices[j].Port == lAttachedDevicesNew[i].Port)
                        {
                            lAttachedDevicesNew[i] = lOldAttachedDevices[j];
                        }
                    }
                }
            }
            WriteStreamToFile(newAndroidBstkFile, vBoxConfigNew);
        }


        /// <summary>
        /// Creates DataDir\&lt;vm&gt; when needed, so both the bstk copy and CopyDataAndSdCard have
        /// a destination.
        /// </summary>
        private void CopyInstancesDataFromOld(string backupDataDir, string newDataDir, string vm)
        {
            string newvmPath = Path.Combine(newDataDir, vm);
            string oldvmPath = Path.Combine(backupDataDir, vm);
            if (!Directory.Exists(newvmPath))
            {
                Directory.CreateDirectory(newvmPath);
            }
            // An existing instance bstk in the new install is kept. Only a missing one is copied
            // from the backup, under the VM's own name or else the shared Android.bstk name, and
            // the upgrade fails if the backup has neither.
            string bstkNewFile = Path.Combine(newvmPath, vm + ".bstk");
            if (!File.Exists(bstkNewFile))
            {
                string bstkOldFile = Path.Combine(oldvmPath, vm + ".bstk");
                if (!File.Exists(bstkOldFile))
                {
                    bstkOldFile = Path.Combine(oldvmPath, "Android.bstk");
                }
                if (!File.Exists(bstkOldFile))
                {
                    throw new Exception("original bstk file not exist " + bstkOldFile);
                }
                // No overwrite flag is needed, because the check above has already found the
                // target absent.
                File.Copy(bstkOldFile, bstkNewFile);
            }
            CopyDataAndSdCard(backupDataDir, newDataDir, vm);
        }

        /// <summary>
        /// Scans only the top level of the backup VM folder and copies the two files named exactly
        /// Data.vdi and SDCard.vdi, deleting any existing copy first; every other file is ignored.
        /// It throws if the backup folder is absent and needs the new VM folder to exist.
        /// </summary>
        private static void CopyDataAndSdCard(string backupDataDir, string newDataDir, string vm)
        {
            string newvmPath = Path.Combine(newDataDir, vm);
            string oldvmPath = Path.Combine(backupDataDir, vm);
            string[] sFilesVm = Directory.GetFiles(oldvmPath);
            foreach (string file in sFilesVm)
            {
                string fileName = Path.GetFileName(file);
                if (fileName == "Data.vdi" || fileName == "SDCard.vdi")
                {
                    if (File.Exists(Path.Combine(newvmPath, fileName)))
                    {
                        File.Delete(Path.Combine(newvmPath, fileName));
                    }
                    File.Copy(file, Path.Combine(newvmPath, fileName));
                }
            }
        }

        /// <summary>
        /// Empties the instance bstk's own media registry and takes devices from the new default
        /// Android.bstk: the first device of controller 0 and the devices on ports "0" and "3" of
        /// controller 1. Android.bstk is only read; only the instance file is written. Both files
        /// need two controllers, and RemoveAt(0) throws on an empty controller 0.
        /// </summary>
        private void RemoveAllMediaRegistryEntryFromAllVm(string newDataDir, string vm)
        {
            string instanceBstkFile = Path.Combine(newDataDir, Path.Combine(vm, vm + ".bstk"));
            string defaultVmBstkFile = Path.Combine(newDataDir, Path.Combine("Android", "Android.bstk"));
            InstallerUtils.VirtualBox defaultVmConfig = GetVirtualBoxSerialisedObject(defaultVmBstkFile);
            InstallerUtils.VirtualBox instanceConfig = GetVirtualBoxSerialisedObject(instanceBstkFile);
            List<HardDisk> lInstanceHardDisks = instanceConfig.Machine.MediaRegistry.HardDisks.HardDisk;
            lInstanceHardDisks.Clear();

            List<StorageController> lDefaultVmStorageControllers = defaultVmConfig.Machine.StorageControllers.StorageController;
            List<StorageController> lInstanceStorageControllers = instanceConfig.Machine.StorageControllers.StorageController;
            List<AttachedDevice> lDefaultVmAttachedDevices = lDefaultVmStorageControllers[0].AttachedDevice;

            List<AttachedDevice> lInstanceController0Devices = lInstanceStorageControllers[0].AttachedDevice;
            // Drops the instance's first controller-0 device and appends the default VM's first
            // one, so that slot moves to the end of the list.
            lInstanceController0Devices.RemoveAt(0);
            lInstanceController0Devices.Add(lDefaultVmAttachedDevices[0]);

            lDefaultVmAttachedDevices = lDefaultVmStorageControllers[1].AttachedDevice;
            List<AttachedDevice> lInstanceController1Devices = lInstanceStorageControllers[1].AttachedDevice;

            // Trace: instance controller 1 [a1 port 0, a2 port 1, a3 port 2, a4 port 3] with
            // default devices d0 on port 0 and d3 on port 3 becomes [a2, a3, d0, d3]. Ports 1 and
            // 2 keep the instance's own entries. An appended default device is matched again later
            // in the inner loop and re-appended, which leaves the list unchanged.
            for (int i = 0; i < lDefaultVmAttachedDevices.Count; i++)
            {
                if (lDefaultVmAttachedDevices[i].Port.Equals("0") || lDefaultVmAttachedDevices[i].Port.Equals("3"))
                {
                    for (int j = 0; j < lInstanceController1Devices.Count; j++)
                    {
                        if (lInstanceController1Devices[j].Port.Equals("0") || lInstanceController1Devices[j].Port.Equals("3"))
                        {
                            if (lDefaultVmAttachedDevices[i].Port == lInstanceController1Devices[j].Port)
                            {
                                lInstanceController1Devices.RemoveAt(j);
                                lInstanceController1Devices.Add(lDefaultVmAttachedDevices[i]);
                            }
                        }
                    }
                }
            }
            WriteStreamToFile(instanceBstkFile, instanceConfig);
        }

        /// <summary>
        /// Returns 0 in every case. For each top-level Data.vdi or SDCard.vdi entry, every child
        /// without "_fd" in its Location is copied out as &lt;name&gt;_0&lt;ext&gt; (Data.vdi gives
        /// Data_0.vdi). Its descendants are then renamed by RenameFilesAndLocationForClonedInstance
        /// starting at id 1. Files land in mNewDefaultVmDir whatever newDir is; newDir only locates
        /// the bstk.
        /// </summary>
        public int MakingNewBstkTreeStructure(string newDir, string vmName)
        {
            Logger.Info("In MakingNewBstkTreeStructure");
            string newBstkFileName = Path.Combine(newDir, vmName + ".bstk");
            InstallerUtils.VirtualBox vBoxConfigNew = GetVirtualBoxSerialisedObject(newBstkFileName);

            List<HardDisk> lHardDisksNew = vBoxConfigNew.Machine.MediaRegistry.HardDisks.HardDisk;
            for (int i = 0; i < lHardDisksNew.Count; i++)
            {
                if (lHardDisksNew[i].Location == "Data.vdi" || lHardDisksNew[i].Location == "SDCard.vdi")
                {
                    for (int j = 0; j < lHardDisksNew[i].HardDisk1.Count; j++)
                    {
                        if (!lHardDisksNew[i].HardDisk1[j].Location.Contains("_fd"))
                        {
                            HardDisk hd = lHardDisksNew[i].HardDisk1[j];
                            // The entry goes through a local by ref and is stored back into the
                            // list, so the list holds whatever ChangeSnapshotsFileName leaves in
                            // hd.
                            ChangeSnapshotsFileName(ref hd, false, lHardDisksNew[i].Location, 0);
                            lHardDisksNew[i].HardDisk1[j] = hd;
                            List<HardDisk> cloneSnapshotDisks = lHardDisksNew[i].HardDisk1[j].HardDisk1;

                            Logger.Info("Starting to Rename Files And Location For ClonedInstance ");
                            // For the same reason, the children list is read after the rename and
                            // assigned back after the recursive pass.
                            RenameFilesAndLocationForClonedInstance(ref cloneSnapshotDisks, 1, true, lHardDisksNew[i].Location);
                            lHardDisksNew[i].HardDisk1[j].HardDisk1 = cloneSnapshotDisks;
                        }
                    }
                }
            }

            string bstkNewFile = Path.Combine(newDir, vmName + ".bstk");
            WriteStreamToFile(bstkNewFile, vBoxConfigNew);
            return 0;
        }

        /// <summary>
        /// Walks one level of a disk tree, with id as the depth number. It first recurses, with id
        /// + 1, into the children of each entry whose Location contains "Snapshots", then renames
        /// this level. Recursing first matters because renaming rewrites Location, which the
        /// Snapshots test reads. With fileName Data.vdi, an entry at id 2 under Snapshots becomes
        /// Data_0_2.vdi in mNewDefaultVmDir. An empty list does nothing.
        /// </summary>
        private void RenameFilesAndLocationForClonedInstance(ref List<HardDisk> hardDiskInternalList, int id, bool defaultSnapshotCreated, string fileName)
        {
            Logger.Info("In RenameFilesAndLocationForClonedInstance ");
            if (hardDiskInternalList.Count != 0)
            {
                for (int i = 0; i < hardDiskInternalList.Count; i++)
                {
                    if (hardDiskInternalList[i].Location.Contains("Snapshots"))
                    {
                        List<HardDisk> tHardDiskInternal = hardDiskInternalList[i].HardDisk1;
                        RenameFilesAndLocationForClonedInstance(ref tHardDiskInternal, id + 1, true, fileName);
                    }
                }
                for (int i = 0; i < hardDiskInternalList.Count; i++)
                {
                    // An entry whose Location contains the base file name goes to ChangeFileName
                    // instead of being copied; this test comes first, so such an entry is never
                    // treated as a snapshot.
                    if (hardDiskInternalList[i].Location.Contains(fileName))
                    {
                        HardDisk hd = hardDiskInternalList[i];
                        ChangeFileName(ref hd);
                    }
                    else if (hardDiskInternalList[i].Location.Contains("Snapshots"))
                    {
                        HardDisk hd = hardDiskInternalList[i];
                        ChangeSnapshotsFileName(ref hd, defaultSnapshotCreated, fileName, id);
                    }
                }
            }
        }

        private void ChangeFileName(ref HardDisk hardDisk)
        {
            // Move errors are logged and thrown on, so the upgrade fails rather than keep an entry
            // whose file is deleted with the Snapshots folder. Location is only assigned after
            // File.Move returns.
            try
            {
                string vmPath, newfileName;
                GetNewFileName(hardDisk, out vmPath, out newfileName);
                File.Move(hardDisk.Location, Path.Combine(vmPath, newfileName));
                hardDisk.Location = Path.Combine(vmPath, newfileName);
            }
            catch (Exception exception)
            {
                Logger.Error("Error in changing name " + exception.ToString());
                throw;
            }
        }
        private void GetNewFileName(HardDisk hardDisk, out string vmPath, out string newfileName)
        {
            newfileName = vmPath = "";
        }

        /// <summary>
        /// The source is mNewDefaultVmDir combined with Location, so a relative Location such as
        /// Snapshots\&lt;id&gt;.vdi resolves into the Snapshots folder copied there, while an
        /// absolute Location is used as is. The target is &lt;name&gt;_&lt;id&gt;&lt;ext&gt; when
        /// defaultSnapshotCreated is false and &lt;name&gt;_0_&lt;id&gt;&lt;ext&gt; when true:
        /// Data.vdi with id 1 gives Data_1.vdi or Data_0_1.vdi. The copy has no overwrite, so an
        /// existing target throws, after Location has already been changed.
        /// </summary>
        private void ChangeSnapshotsFileName(ref HardDisk hardDisk, bool defaultSnapshotCreated, string fileName, int id)
        {
            string oldSnapshotFilePath = Path.Combine(mNewDefaultVmDir, hardDisk.Location);
            string newSnapshotFilePath;
            if (!defaultSnapshotCreated)
            {
                newSnapshotFilePath = Path.Combine(mNewDefaultVmDir, Path.GetFileNameWithoutExtension(fileName) + "_" + id + Path.GetExtension(fileName));
            }
            else
            {
                newSnapshotFilePath = Path.Combine(mNewDefaultVmDir, Path.GetFileNameWithoutExtension(fileName) + "_0_" + id + Path.GetExtension(fileName));
            }
            hardDisk.Location = newSnapshotFilePath;
            File.Copy(oldSnapshotFilePath, newSnapshotFilePath);
        }


        /// <summary>
        /// Removes one "_fd" level from each Data.vdi or SDCard.vdi tree. Each child of an "_fd"
        /// entry gets its parent UUID set to the top-level disk's Uuid, via BstkVMMgr.exe from
        /// InstallDir with internalcommands sethdparentuuid. It is then passed to ChangeFileName
        /// and appended to the top-level disk's children, and the "_fd" entry is removed. Data.vdi
        /// → X_fd → [g1, g2] ends as Data.vdi → [..., g1, g2]. The bstk in newDir is written back.
        /// </summary>
        public void RemoveFdAttachments(string newDir, string vmName)
        {
            Logger.Info("In Removing factory disk");
            string newBstkFileName = Path.Combine(newDir, vmName + ".bstk");
            InstallerUtils.VirtualBox vBoxConfigNew = GetVirtualBoxSerialisedObject(newBstkFileName);

            List<HardDisk> lHardDisksNew = vBoxConfigNew.Machine.MediaRegistry.HardDisks.HardDisk;
            for (int i = 0; i < lHardDisksNew.Count; i++)
            {
                if (lHardDisksNew[i].Location == "Data.vdi" || lHardDisksNew[i].Location == "SDCard.vdi")
                {
                    for (int j = 0; j < lHardDisksNew[i].HardDisk1.Count; j++)
                    {
                        if (lHardDisksNew[i].HardDisk1[j].Location.Contains("_fd"))
                        {
                            List<HardDisk> lHardDisksNewInternal = lHardDisksNew[i].HardDisk1[j].HardDisk1;
                            for (int k = 0; k < lHardDisksNewInternal.Count; k++)
                            {
                                string filePath = Path.Combine(mInstallerProperties.InstallDir, "BstkVMMgr.exe");
                                string Args = "internalcommands sethdparentuuid \"" + lHardDisksNewInternal[k].Location + "\" \"" + lHardDisksNew[i].Uuid + "\"";
                                Utils.RunCmd(filePath, Args, null);
                                HardDisk hd = lHardDisksNewInternal[k];
                                ChangeFileName(ref hd);
                                // Appending to the list that j walks means the moved children are
                                // visited later in the same loop; they are acted on only if their
                                // Location contains "_fd".
                                lHardDisksNew[i].HardDisk1.Add(hd);
                            }
                            lHardDisksNew[i].HardDisk1.Remove(lHardDisksNew[i].HardDisk1[j]);
                        }
                    }
                }
            }
            string bstkNewFile = Path.Combine(newDir, vmName + ".bstk");

            WriteStreamToFile(bstkNewFile, vBoxConfigNew);
        }

        /// <summary>
        /// Copies only top-level files, overwriting same-named ones; a missing source folder is a
        /// no-op.
        /// </summary>
        private static void CopySnapshotFiles(string srcPath, string destPath)
        {
            Logger.Info("Copying Snapshots files from src: {0} to dst: {1}", srcPath, destPath);
            if (Directory.Exists(srcPath))
            {
                if (!Directory.Exists(destPath))
                {
                    Directory.CreateDirectory(destPath);
                }
                string[] sFilesDefVm = Directory.GetFiles(srcPath);
                foreach (string file in sFilesDefVm)
                {
                    Logger.Info("Copying file: " + file);
                    File.Copy(file, Path.Combine(destPath, Path.GetFileName(file)), true);
                }
            }
        }

        /// <summary>
        /// Copies every top-level file of the VM folder except fastboot.vdi, Root.vdi and
        /// Prebundled.vdi, matched by exact case-sensitive name; subfolders such as Snapshots are
        /// not copied. An existing target is deleted before the overwrite copy.
        /// </summary>
        private static void CopyAllFilesForUpgradeWithoutFd(string srcPath, string destPath, string vmName)
        {
            Logger.Info("Copying All Files For Upgrade Without Factory Disk ");
            if (!Directory.Exists(destPath) && vmName != "Android")
            {
                Directory.CreateDirectory(destPath);
            }
            string[] sFilesDefVm = Directory.GetFiles(srcPath);
            foreach (string file in sFilesDefVm)
            {
                string fileName = Path.GetFileName(file);
                if (fileName == "fastboot.vdi" || fileName == "Root.vdi" || fileName == "Prebundled.vdi")
                {
                    continue;
                }
                if (File.Exists(Path.Combine(destPath, fileName)))
                {
                    File.Delete(Path.Combine(destPath, fileName));
                }
                File.Copy(file, Path.Combine(destPath, Path.GetFileName(file)), true);
            }
        }

        /// <summary>
        /// Deletes the top-level files, then the folder with a non-recursive Directory.Delete,
        /// which throws IOException if a subfolder remains. A missing folder is a no-op.
        /// </summary>
        private static void RemoveAllFiles(string path)
        {
            if (Directory.Exists(path))
            {
                string[] fileEntries = Directory.GetFiles(path);

                foreach (string file in fileEntries)
                {
                    File.Delete(file);
                }
                Directory.Delete(path);
            }
        }


        /// <summary>
        /// BrilalixServices.InstallVirtualBoxConfig must produce the file first, and a false result
        /// throws. The file is then read as the local VirtualBox class, which maps only Global. One
        /// MachineEntry is appended per non-Android VM, with that VM's Machine Uuid from the backup
        /// bstk and Src pointing at the new &lt;vm&gt;\&lt;vm&gt;.bstk name. The loop adds no entry
        /// for Android.
        /// </summary>
        private void CreateVBoxManagerFile(string backupDataDir, string dataDir)
        {
            Logger.Info("In CreateVBoxManagerFile");
            string bstkGlobalFile = Path.Combine(dataDir, @"Manager\BstkGlobal.xml");

            BrilalixServices brilalixServices = new BrilalixServices(mInstallerProperties);
            if (!brilalixServices.InstallVirtualBoxConfig(dataDir))
            {
                throw new Exception("Could not copy bstkglobal.xml.in into bstkglobal.xml file while upgrading...bstkglobal path : " + bstkGlobalFile);
            }

            VirtualBox vmManagerXmlConfig = GetVBoxManagerSerializedObject(bstkGlobalFile);
            List<MachineEntry> lMachineEntries = vmManagerXmlConfig.Global.MachineRegistry.MachineEntry;

            foreach (string vmName in RegistryManager.Instance.VmList)
            {
                Logger.Info("Making vm entry in Manager file for vm name : " + vmName);
                if (!vmName.Equals("Android", StringComparison.InvariantCultureIgnoreCase))
                {
                    string oldBstkFileName = Path.Combine(vmName, "Android.bstk");
                    string newBstkFileName = Path.Combine(vmName, vmName + ".bstk");

                    string bstkFile = Path.Combine(backupDataDir, newBstkFileName);
                    // The backup may still hold the instance bstk under the old Android.bstk name.
                    // If neither file exists, the read below throws FileNotFoundException and the
                    // upgrade fails.
                    if (!File.Exists(bstkFile))
                    {
                        bstkFile = Path.Combine(backupDataDir, oldBstkFileName);
                    }

                    Logger.Info("Old bstk file path : " + bstkFile);
                    InstallerUtils.VirtualBox vBoxConfigOld = GetVirtualBoxSerialisedObject(bstkFile);

                    MachineEntry me = new MachineEntry();
                    me.Uuid = vBoxConfigOld.Machine.Uuid;
                    me.Src = Path.Combine(dataDir, newBstkFileName);
                    vmManagerXmlConfig.Global.MachineRegistry.MachineEntry.Add(me);
                }
            }

            WriteToVMManagerFile(bstkGlobalFile, vmManagerXmlConfig);
        }

        /// <summary>
        /// Rewrites the file in place as UTF-16 with a byte order mark; ReadAllText picks the
        /// source encoding from a byte order mark and reads UTF-8 when there is none.
        /// </summary>
        private void SaveFileInUnicode(string filePath)
        {
            string text = File.ReadAllText(filePath);

            using (StreamWriter sw = new StreamWriter(filePath, false, Encoding.Unicode))
            {
                sw.Write(text);
                sw.Flush();
                sw.Close();
            }
        }
        /// <summary>
        /// Reading has a side effect: the file on disk is re-encoded first. A failure of that step
        /// is only logged and the read goes ahead on the file as it is; a missing or malformed file
        /// throws from OpenRead or Deserialize.
        /// </summary>
        public InstallerUtils.VirtualBox GetVirtualBoxSerialisedObject(string filePath)
        {
            try
            {
                SaveFileInUnicode(filePath);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to save file in unicode encoding... Err : " + ex.ToString());
            }

            using (var fileStream = File.OpenRead(filePath))
            {
                var serializer = new XmlSerializer(typeof(InstallerUtils.VirtualBox));
                // Deserialize throws InvalidOperationException on XML that does not match the
                // type.
                var vBoxConfigNew = (InstallerUtils.VirtualBox)serializer.Deserialize(fileStream);
                fileStream.Close();
                return vBoxConfigNew;
            }
        }

        /// <summary>
        /// Same read as GetVirtualBoxSerialisedObject, but into the local VirtualBox class, which
        /// is what the unqualified name VirtualBox binds to inside this namespace.
        /// </summary>
        public VirtualBox GetVBoxManagerSerializedObject(string filePath)
        {
            try
            {
                SaveFileInUnicode(filePath);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to save file in unicode encoding... Err : " + ex.ToString());
            }
            using (var fileStream = File.OpenRead(filePath))
            {
                var serializer = new XmlSerializer(typeof(VirtualBox));
                var vmManagerXmlConfig = (VirtualBox)serializer.Deserialize(fileStream);
                fileStream.Close();
                return vmManagerXmlConfig;
            }
        }
        /// <summary>
        /// Serializes to a StringWriter before touching the file, so a serialization error leaves
        /// the old file in place. A StringWriter reports UTF-16, so the XML declaration says
        /// utf-16, which matches the Encoding.Unicode writer below.
        /// </summary>
        public void WriteStreamToFile(string newAndroidBstkFile, InstallerUtils.VirtualBox vBoxConfigNew)
        {

            var stringWriter = new StringWriter();
            var serializer = new XmlSerializer(vBoxConfigNew.GetType());
            serializer.Serialize(stringWriter, vBoxConfigNew);

            if (File.Exists(newAndroidBstkFile))
            {
                File.Delete(newAndroidBstkFile);
            }

            using (StreamWriter sw = new StreamWriter(newAndroidBstkFile, false, Encoding.Unicode))
            {
                sw.Write(stringWriter.ToString());
                sw.Flush();
            }
        }
        /// <summary>
        /// Same serialize-then-replace pattern as WriteStreamToFile, for the manager file's type.
        /// </summary>
        private void WriteToVMManagerFile(string newBstkGlobalFile, VirtualBox vmManagerXmlConfig)
        {

            var stringWriter = new StringWriter();
            var serializer = new XmlSerializer(vmManagerXmlConfig.GetType());
            serializer.Serialize(stringWriter, vmManagerXmlConfig);

            if (File.Exists(newBstkGlobalFile))
            {
                File.Delete(newBstkGlobalFile);
            }

            using (StreamWriter sw = new StreamWriter(newBstkGlobalFile, false, Encoding.Unicode))
            {
                sw.Write(stringWriter.ToString());
                sw.Flush();
            }
        }
    }


    /// <summary>
    /// Maps only the root's Global element and its xmlns and version attributes. XmlSerializer
    /// skips unknown nodes when reading, so anything else under the root of BstkGlobal.xml is not
    /// kept when WriteToVMManagerFile writes the object back.
    /// </summary>
    [XmlRoot(ElementName = "VirtualBox", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class VirtualBox
    {
        [XmlElement(ElementName = "Global", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public Global Global { get; set; }
        [XmlAttribute(AttributeName = "xmlns")]
        public string Xmlns { get; set; }
        /// <summary>
        /// Carried through unchanged from the file that was read.
        /// </summary>
        [XmlAttribute(AttributeName = "version")]
        public string Version { get; set; }
    }
}
