/*
 * Tests the installer's steps against fresh scratch folders and the local machine registry:
 * pre-install checks, per-instance registry keys, restoring user info, driver file choice, moving
 * the payload folder, renaming disks and upgrading from a backup data folder, and rolling back.
 * Most tests build their settings with Properties and then call one installer class directly,
 * checking its return value and the files or registry values it leaves. Registry tests go through
 * CreateRegistry, which wipes the product keys and re-seeds the RegistryManager singleton first,
 * because that singleton and the machine registry carry state from one test to the next.
 */
using System.ComponentModel;
using System.IO;
using System.Reflection;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.Installer;
using BrilaLix.renviNo.InstallerUtils;
using Microsoft.Win32;
using Xunit;

namespace BrilaLix.renviNo.Tests
{
    /// <summary>
    /// The rules of the installer program: checks, registry, driver files, folders, upgrade and
    /// rollback.
    /// </summary>
    public class InstallerTests
    {
        /// <summary>
        /// Puts the install folder at root\inst and the data folder at root\data, sets a fixed
        /// title and stores the given VM names; callers then set extra flags such as GLES3 or
        /// BackupDataDir on the result.
        /// </summary>
        private static InstallerProperties Properties(string root, params string[] vmList)
        {
            InstallerProperties installerProperties = new InstallerProperties();
            installerProperties.InstallDir = Path.Combine(root, "inst");
            installerProperties.DataDir = Path.Combine(root, "data");
            installerProperties.Title = "BrilaLix";
            installerProperties.VmList = vmList;
            return installerProperties;
        }

        /// <summary>
        /// The delete comes before ReInit so values written by an earlier test cannot leak in, and
        /// ReInit comes before the write so RegistryManager.Instance holds keys for exactly these
        /// VM names; the result of CreateRegistry is passed straight back.
        /// </summary>
        private static bool CreateRegistry(InstallerProperties installerProperties)
        {
            InstallerUtils.InstallerUtils.DeleteBrilalixRegistry();
            RegistryManager.Instance.ReInit(installerProperties.VmList);
            return new CreateBrilalixRegistry(installerProperties).CreateRegistry(installerProperties);
        }

        [Fact]
        public void PreInstallChecksNeedBothFoldersAsFullPaths()
        {
            // One empty properties object serves every case; only the install and data folder
            // arguments change.
            InstallerProperties installerProperties = new InstallerProperties();

            // Each bad input has its own code: -11 for a null install folder, -12 for an empty
            // data folder, -13 and -14 when the install or data folder lacks a leading slash; "/i"
            // with "/d" passes with 0.
            Assert.Equal(-11, new PreInstallChecks(installerProperties, null, "/d").PerformPreInstallChecks());
            Assert.Equal(-12, new PreInstallChecks(installerProperties, "/i", "").PerformPreInstallChecks());
            Assert.Equal(-13, new PreInstallChecks(installerProperties, "i", "/d").PerformPreInstallChecks());
            Assert.Equal(-14, new PreInstallChecks(installerProperties, "/i", "d").PerformPreInstallChecks());
            Assert.Equal(0, new PreInstallChecks(installerProperties, "/i", "/d").PerformPreInstallChecks());
        }

        [Fact]
        public void EachInstanceGetsItsOwnPortsAndTheSharedBootParameters()
        {
            InstallerProperties installerProperties = Properties(InstallerRun.NewScratchDir(), "Android", "Android_2");
            installerProperties.GLES3 = true;
            // With this flag set, the boot parameters checked below are expected to carry the
            // UPGRADE device.
            installerProperties.IsPartialUpgrade = true;

            Assert.True(CreateRegistry(installerProperties));

            VmInstanceCommon.VmRegistryKeys android = RegistryManager.Instance.mVmKeys["Android"];
            VmInstanceCommon.VmRegistryKeys second = RegistryManager.Instance.mVmKeys["Android_2"];
            // The first instance keeps the base host ports; the second shifts each host port by 20
            // while the guest port stays, e.g. 5555 becomes 5575, 9999 becomes 10019 and udp 12000
            // becomes 12020.
            Assert.Equal(new[] { "tcp:5555:5555", "tcp:6666:6666", "tcp:7777:7777", "tcp:9999:9999", "udp:12000:12000" }, android.NetworkInboundRules);
            Assert.Equal(new[] { "tcp:5555:5575", "tcp:6666:6686", "tcp:7777:7797", "tcp:9999:10019", "udp:12000:12020" }, second.NetworkInboundRules);
            // The single port fields of the second instance match its shifted rules: 9999+20 and
            // 5555+20 for tcp, 12000+20 for udp.
            Assert.Equal(10019, second.BstAndroidPort);
            Assert.Equal(5575, second.NetworkRedirectTcp5555);
            Assert.Equal(12020, second.NetworkRedirectUdp12000);
            // The sensor port, GL port and 1024 memory are the exact values expected for the
            // second instance.
            Assert.Equal(3886, second.HostSensorPort);
            Assert.Equal(3921, second.GlPort);
            Assert.Equal(1024, second.Memory);
            // Boot parameters are the same string for both instances: the root, source and data
            // devices come first, the upgrade device is in the middle and the GL transport is
            // last, with GLES3 appended because it was set.
            Assert.Equal(android.BootParameters, second.BootParameters);
            Assert.StartsWith("ROOT=/dev/sda1 SRC=/android DATA=/dev/sdb1", android.BootParameters);
            Assert.Contains(" UPGRADE=/dev/sde1", android.BootParameters);
            Assert.EndsWith(" GlTransport=3 GLES3", android.BootParameters);
            Assert.True(RegistryManager.Instance.GLES3);
            // The second instance's update disk still lives in the "Android" folder of the data
            // folder, not in "Android_2", while its shared folder is made under its own name.
            Assert.Equal(Path.Combine(installerProperties.DataDir + "\\", "Android", "Update.vdi"), second.BlockDevice4Path);
            Assert.True(Directory.Exists(Path.Combine(installerProperties.DataDir, "UserData\\SharedFolder\\Android_2")));

            // An instance named "Android_x" makes CreateRegistry return false.
            Assert.False(CreateRegistry(Properties(InstallerRun.NewScratchDir(), "Android_x")));
        }

        [Fact]
        public void UserInfoIsRestoredFromTempUntilAMalformedLine()
        {
            // The user info backup is read from the system temp folder under the name given by
            // Strings.UserInfoBackupFileName.
            string backupFile = Path.Combine(Path.GetTempPath(), Strings.UserInfoBackupFileName);
            // Each line is a key and a value separated by one space.
            File.WriteAllLines(backupFile, new[] { "RegisteredEmail user@example.com", "Token abc123", "IsPremium True" });
            Assert.True(CreateRegistry(Properties(InstallerRun.NewScratchDir(), "Android")));
            Assert.Equal("user@example.com", RegistryManager.Instance.RegisteredEmail);
            Assert.Equal("abc123", RegistryManager.Instance.Token);
            Assert.True(RegistryManager.Instance.IsPremium);
            // Once every line has been read, the backup file is deleted.
            Assert.False(File.Exists(backupFile));

            // Here "Token" has no value: the email before it is still applied, IsPremium after it
            // is not, and the file is left in place, so the test deletes it itself.
            File.WriteAllLines(backupFile, new[] { "RegisteredEmail other@example.com", "Token", "IsPremium True" });
            Assert.True(CreateRegistry(Properties(InstallerRun.NewScratchDir(), "Android")));
            Assert.Equal("other@example.com", RegistryManager.Instance.RegisteredEmail);
            Assert.False(RegistryManager.Instance.IsPremium);
            Assert.True(File.Exists(backupFile));
            File.Delete(backupFile);
        }

        [Fact]
        public void DriverFilesFollowTheWindowsVersion()
        {
            InstallerProperties installerProperties = Properties(InstallerRun.NewScratchDir(), "Android");
            // Copies the repository's payload ProgramFiles folder into the install folder so the
            // driver and service variants exist to choose from.
            Utils.CopyRecursive(Path.Combine(InstallerRun.RepoDir, "stubs", "payload", "ProgramFiles"), installerProperties.InstallDir);
            DeployProduct deployProduct = new DeployProduct(new BackgroundWorker(), installerProperties);
            // SetupHDPlusDriverFiles is a non-public instance method, so it is found by reflection
            // and called with no arguments; its boxed int result is compared with 0.
            MethodInfo setupDriverFiles = typeof(DeployProduct).GetMethod("SetupHDPlusDriverFiles", BindingFlags.NonPublic | BindingFlags.Instance);
            string driver = Path.Combine(installerProperties.InstallDir, "BstkDrv.sys");
            // Writes ProductName under the machine's CurrentVersion key, which needs write access
            // to HKLM and overwrites the value the machine already has.
            using (RegistryKey version = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                version.SetValue("ProductName", "Windows 7 Ultimate");
                Assert.Equal(0, setupDriverFiles.Invoke(deployProduct, null));
                // A "Windows 7" product name puts the Win7 driver into BstkDrv.sys; the second
                // call in the same folder overwrites it with the Win10 driver.
                Assert.Equal("stand-in BstkDrvWin7.sys", File.ReadAllText(driver).Trim());

                version.SetValue("ProductName", "Windows 10 Pro");
                Assert.Equal(0, setupDriverFiles.Invoke(deployProduct, null));
                Assert.Equal("stand-in BstkDrvWin10.sys", File.ReadAllText(driver).Trim());
                // The value is deleted, not put back to what it was before the test.
                version.DeleteValue("ProductName");
            }
            // The service executable ends up renamed with the product prefix, and no copy is left
            // under its plain name.
            Assert.Equal("stand-in BstkSVC.exe", File.ReadAllText(Path.Combine(installerProperties.InstallDir, "BrilaLixBstkSVC.exe")).Trim());
            Assert.False(File.Exists(Path.Combine(installerProperties.InstallDir, "BstkSVC.exe")));
        }

        [Fact]
        public void PayloadFolderIsMovedUnlessItIsTheTargetItself()
        {
            string root = InstallerRun.NewScratchDir();
            string src = Path.Combine(root, "ProgramFiles");
            Directory.CreateDirectory(src);
            File.WriteAllText(Path.Combine(src, "file.txt"), "payload");
            DeployProduct deployProduct = new DeployProduct(new BackgroundWorker(), Properties(root, "Android"));

            // A destination that is the source plus a trailing backslash counts as the same
            // folder: the call returns true and the file stays where it was.
            Assert.True(deployProduct.CopyBrilalixFolder(src, src + "\\"));
            Assert.True(File.Exists(Path.Combine(src, "file.txt")));

            // A different destination moves the folder: the source is gone and the file's content
            // is found under inst.
            Assert.True(deployProduct.CopyBrilalixFolder(src, Path.Combine(root, "inst")));
            Assert.False(Directory.Exists(src));
            Assert.Equal("payload", File.ReadAllText(Path.Combine(root, "inst", "file.txt")));
        }

        [Fact]
        public void SnapshotChainIsRenamedAfterItsBaseDiskAndOtherSettingsKept()
        {
            string vmDir = Path.Combine(InstallerRun.NewScratchDir(), "Android");
            // Two snapshot files sit in Snapshots; in the settings file the base Data.vdi holds
            // {a} as its child and {b} as {a}'s child, and the extra data item is checked later to
            // see that it survives.
            Directory.CreateDirectory(Path.Combine(vmDir, "Snapshots"));
            File.WriteAllText(Path.Combine(vmDir, "Snapshots", "{a}.vdi"), "first");
            File.WriteAllText(Path.Combine(vmDir, "Snapshots", "{b}.vdi"), "second");
            File.WriteAllText(Path.Combine(vmDir, "Android.bstk"),
                "<VirtualBox xmlns=\"http://www.innotek.de/VirtualBox-settings\" version=\"1.12\"><Machine uuid=\"{m}\" name=\"Android\">" +
                "<MediaRegistry><HardDisks><HardDisk uuid=\"{d}\" location=\"Data.vdi\" format=\"VDI\">" +
                "<HardDisk uuid=\"{a}\" location=\"Snapshots\\{a}.vdi\"><HardDisk uuid=\"{b}\" location=\"Snapshots\\{b}.vdi\"/></HardDisk>" +
                "</HardDisk></HardDisks></MediaRegistry><ExtraData><ExtraDataItem name=\"key\" value=\"kept\"/></ExtraData></Machine></VirtualBox>");
            UpgradeWithLatestBstkFileStructure upgrade = new UpgradeWithLatestBstkFileStructure();
            // The test sets the public field to the VM folder itself before renaming.
            upgrade.mNewDefaultVmDir = vmDir;

            // Each snapshot level is named after the base disk with an index suffix: the first
            // child becomes Data_0.vdi and its child Data_0_1.vdi, and their locations become full
            // paths inside the VM folder.
            upgrade.MakingNewBstkTreeStructure(vmDir, "Android");

            Assert.Equal("first", File.ReadAllText(Path.Combine(vmDir, "Data_0.vdi")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(vmDir, "Data_0_1.vdi")));
            InstallerUtils.VirtualBox bstk = upgrade.GetVirtualBoxSerialisedObject(Path.Combine(vmDir, "Android.bstk"));
            // HardDisk1 is the list of child disks, so this picks the first child of the first
            // top-level disk.
            HardDisk snapshot = bstk.Machine.MediaRegistry.HardDisks.HardDisk[0].HardDisk1[0];
            Assert.Equal(Path.Combine(vmDir, "Data_0.vdi"), snapshot.Location);
            Assert.Equal(Path.Combine(vmDir, "Data_0_1.vdi"), snapshot.HardDisk1[0].Location);
            // Raw text checks show that the rewrite keeps extra data, the machine name and the
            // disk format; the serializer writes a space before "/>".
            string text = File.ReadAllText(Path.Combine(vmDir, "Android.bstk"));
            Assert.Contains("<ExtraDataItem name=\"key\" value=\"kept\" />", text);
            Assert.Contains("name=\"Android\"", text);
            Assert.Contains("format=\"VDI\"", text);
        }

        [Fact]
        public void UpgradeOfARenamedInstallCopiesUserFilesAndFailsWithoutTheOldVm()
        {
            string root = InstallerRun.NewScratchDir();
            InstallerProperties installerProperties = Properties(root, "Android");
            installerProperties.BackupDataDir = installerProperties.DataDir + ".old";
            // Both data folders get an Android and a Manager folder, and each Root.vdi holds its
            // own folder path, so the result shows which copy survived.
            foreach (string dataDir in new[] { installerProperties.DataDir, installerProperties.BackupDataDir })
            {
                Directory.CreateDirectory(Path.Combine(dataDir, "Android"));
                Directory.CreateDirectory(Path.Combine(dataDir, "Manager"));
                File.WriteAllText(Path.Combine(dataDir, "Android", "Root.vdi"), dataDir);
            }
            // The global settings file exists only in the backup's Manager folder.
            File.WriteAllText(Path.Combine(installerProperties.BackupDataDir, "Manager", "BstkGlobal.xml"), "<VirtualBox/>");
            File.WriteAllText(Path.Combine(installerProperties.BackupDataDir, "Android", "Data_0.vdi"), "snapshot");
            File.WriteAllText(Path.Combine(installerProperties.BackupDataDir, "Android", "Android.bstk"), "user bstk");
            RegistryManager.Instance.VmList = installerProperties.VmList;

            // The snapshot and the settings file come over from the backup, while Root.vdi keeps
            // the new data folder's content.
            Assert.True(new UpgradeWithLatestBstkFileStructure().HandleUpgrade(installerProperties));
            Assert.Equal("snapshot", File.ReadAllText(Path.Combine(installerProperties.DataDir, "Android", "Data_0.vdi")));
            Assert.Equal("user bstk", File.ReadAllText(Path.Combine(installerProperties.DataDir, "Android", "Android.bstk")));
            Assert.Equal(installerProperties.DataDir, File.ReadAllText(Path.Combine(installerProperties.DataDir, "Android", "Root.vdi")));

            // Once the backup's Android folder has neither the snapshot nor the settings file,
            // HandleUpgrade returns false.
            File.Delete(Path.Combine(installerProperties.BackupDataDir, "Android", "Data_0.vdi"));
            File.Delete(Path.Combine(installerProperties.BackupDataDir, "Android", "Android.bstk"));
            Assert.False(new UpgradeWithLatestBstkFileStructure().HandleUpgrade(installerProperties));
        }

        /// <summary>
        /// Builds a small settings document holding the given disk list and two storage
        /// controllers: the first has a port 0 device with no image, and the second gets one device
        /// per "port:uuid" argument, in the order given.
        /// </summary>
        private static string Bstk(string disks, params string[] sataPorts)
        {
            string devices = "";
            foreach (string port in sataPorts)
            {
                // Each argument is split on the colon, so "3:{p}" gives port 3 with image {p}; the
                // uuids used here contain no colons.
                devices += "<AttachedDevice port=\"" + port.Split(':')[0] + "\"><Image uuid=\"" + port.Split(':')[1] + "\"/></AttachedDevice>";
            }
            return "<VirtualBox xmlns=\"http://www.innotek.de/VirtualBox-settings\"><Machine uuid=\"{m}\"><MediaRegistry><HardDisks>" + disks +
                "</HardDisks></MediaRegistry><StorageControllers><StorageController><AttachedDevice port=\"0\"/></StorageController>" +
                "<StorageController>" + devices + "</StorageController></StorageControllers></Machine></VirtualBox>";
        }

        [Fact]
        public void UpgradeReplacesUserDisksByNameAndPortAndFailsWhenAFactoryDiskChildCannotMove()
        {
            InstallerProperties installerProperties = Properties(InstallerRun.NewScratchDir(), "Android", "Android_1");
            installerProperties.BackupDataDir = installerProperties.DataDir + ".old";
            string oldVm = Path.Combine(installerProperties.BackupDataDir, "Android");
            Directory.CreateDirectory(Path.Combine(installerProperties.BackupDataDir, "Manager"));
            Directory.CreateDirectory(Path.Combine(installerProperties.BackupDataDir, "Android_1"));
            Directory.CreateDirectory(oldVm);
            Directory.CreateDirectory(Path.Combine(installerProperties.DataDir, "Manager"));
            Directory.CreateDirectory(Path.Combine(installerProperties.DataDir, "Android"));
            File.WriteAllText(Path.Combine(installerProperties.BackupDataDir, "Manager", "BstkGlobal.xml"), "<VirtualBox/>");
            // The new settings list Data {n1}, Root {r} and SDCard {n2}, and attach four devices;
            // port 3 points at {p}, which is not in the disk list.
            File.WriteAllText(Path.Combine(installerProperties.DataDir, "Android", "Android.bstk"), Bstk(
                "<HardDisk uuid=\"{n1}\" location=\"Data.vdi\"/><HardDisk uuid=\"{r}\" location=\"Root.vdi\"/><HardDisk uuid=\"{n2}\" location=\"SDCard.vdi\"/>",
                "0:{r}", "1:{n1}", "3:{p}", "2:{n2}"));
            // The old settings have only Data {o1} and SDCard {o2} on ports 1 and 2; Android_1's
            // backup gets the same file.
            string oldBstk = Bstk("<HardDisk uuid=\"{o1}\" location=\"Data.vdi\"/><HardDisk uuid=\"{o2}\" location=\"SDCard.vdi\"/>", "1:{o1}", "2:{o2}");
            File.WriteAllText(Path.Combine(oldVm, "Android.bstk"), oldBstk);
            File.WriteAllText(Path.Combine(installerProperties.BackupDataDir, "Android_1", "Android.bstk"), oldBstk);
            RegistryManager.Instance.VmList = installerProperties.VmList;
            UpgradeWithLatestBstkFileStructure upgrade = new UpgradeWithLatestBstkFileStructure();

            // Disks are matched by location name, so Data {n1} becomes {o1} and SDCard {n2}
            // becomes {o2}, while Root {r}, with no old match, stays; the port order 0, 1, 3, 2 is
            // kept, port 1's image now points at {o1}, and Android_1 gets a settings file named
            // after itself.
            Assert.True(upgrade.HandleUpgrade(installerProperties));
            InstallerUtils.VirtualBox bstk = upgrade.GetVirtualBoxSerialisedObject(Path.Combine(installerProperties.DataDir, "Android", "Android.bstk"));
            Assert.Equal(new[] { "{o1}", "{r}", "{o2}" }, bstk.Machine.MediaRegistry.HardDisks.HardDisk.ConvertAll(d => d.Uuid));
            Assert.Equal(new[] { "0", "1", "3", "2" }, bstk.Machine.StorageControllers.StorageController[1].AttachedDevice.ConvertAll(d => d.Port));
            Assert.Contains("{o1}", bstk.Machine.StorageControllers.StorageController[1].AttachedDevice[1].Any[0].OuterXml);
            Assert.True(File.Exists(Path.Combine(installerProperties.DataDir, "Android_1", "Android_1.bstk")));

            // The old Data disk now has a child Data_fd.vdi with a snapshot under it, and neither
            // file exists in the backup folder; the same upgrade object is reused and this time
            // returns false.
            File.WriteAllText(Path.Combine(oldVm, "Android.bstk"), Bstk("<HardDisk uuid=\"{o1}\" location=\"Data.vdi\"><HardDisk uuid=\"{f}\" location=\"Data_fd.vdi\">" +
                "<HardDisk uuid=\"{s}\" location=\"Snapshots\\{s}.vdi\"/></HardDisk></HardDisk>", "1:{o1}"));
            Assert.False(upgrade.HandleUpgrade(installerProperties));
        }

        [Fact]
        public void UpgradeRollbackLeavesTheBackupFoldersWhenTheRegistryCannotBeRestored()
        {
            InstallerProperties installerProperties = Properties(InstallerRun.NewScratchDir(), "Android");
            installerProperties.BackupDataDir = installerProperties.DataDir + ".old";
            Directory.CreateDirectory(installerProperties.BackupDataDir);
            Directory.CreateDirectory(installerProperties.DataDir);
            // A file written only into the new data folder shows later whether rollback touched
            // that folder.
            File.WriteAllText(Path.Combine(installerProperties.DataDir, "new.txt"), "new");
            // Removing the Backup subkey leaves no saved registry to restore; passing false means
            // no exception if it is already gone.
            Registry.LocalMachine.DeleteSubKeyTree(RegistryManager.Instance.BaseKeyPath + "Backup", false);
            BackgroundWorker worker = new BackgroundWorker();
            // BackgroundWorker.ReportProgress throws unless this is true.
            worker.WorkerReportsProgress = true;

            // Rollback returns false and leaves both folders as they were: the backup folder
            // remains and the new file is still there.
            Assert.False(new RollBack(worker, installerProperties).RollBackUpgrade());
            Assert.True(Directory.Exists(installerProperties.BackupDataDir));
            Assert.True(File.Exists(Path.Combine(installerProperties.DataDir, "new.txt")));
        }
    }
}
