/*
 * Drives the built installer end to end and checks the files, registry values and host records it
 * leaves behind. Each test creates its own InstallerRun, so registry and folders are isolated per
 * run. The Value, SetValue and KeyExists calls read or seed that run's registry before and after
 * Install or Start. The upgrade and rollback tests first install, then edit the installed state,
 * and install again to see what is carried over or restored.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace BrilaLix.renviNo.Tests
{
    /// <summary>
    /// Fresh install, refused install, upgrade and rollback, each through the built exe as a user
    /// starts it.
    /// </summary>
    public class InstallerRunTests
    {
        /// <summary>
        /// Base key of the product. SetValue targets it with the "HKLM" hive.
        /// </summary>
        const string BaseKey = @"Software\BrilaLix";
        /// <summary>
        /// Service database key of the driver. It is checked for ImagePath here, and its DeleteFlag
        /// value is used to block an install.
        /// </summary>
        const string DriverKey = @"SYSTEM\CurrentControlSet\Services\BrilaLixDrv";

        [Fact]
        public void FreshInstallDeploysPayloadDriverConfigsAndRegistry()
        {
            InstallerRun run = new InstallerRun();

            Assert.Equal(0, run.Install());

            // The content names BstkDrvWin10.sys, which shows the installer chose that source file
            // for the name BstkDrv.sys.
            Assert.Equal("stand-in BstkDrvWin10.sys", File.ReadAllText(Path.Combine(run.InstallDir, "BstkDrv.sys")).Trim());
            Assert.True(File.Exists(Path.Combine(run.InstallDir, "BrilaLixBstkSVC.exe")));
            Assert.True(File.Exists(Path.Combine(run.InstallDir, "ProductLogo.ico")));
            string global = File.ReadAllText(Path.Combine(run.DataDir, "Manager", "BstkGlobal.xml"));
            Assert.Contains(run.DataDir + "\\Android\\Android.bstk", global);
            string bstk = File.ReadAllText(Path.Combine(run.DataDir, "Android", "Android.bstk"));
            // No "@@" marker may be left in the generated bstk.
            Assert.DoesNotContain("@@", bstk);
            Assert.Contains("UserData\\SharedFolder\\Android", bstk);
            Assert.True(Directory.Exists(Path.Combine(run.DataDir, "UserData", "SharedFolder", "Android")));
            Assert.True(Directory.Exists(Path.Combine(run.DataDir, "UserData", "InputMapper", "Android")));

            // Directory values in the registry end with a backslash, unlike run.InstallDir itself.
            Assert.Equal(run.InstallDir + "\\", run.Value(BaseKey, "InstallDir"));
            Assert.Equal(run.DataDir + "\\", run.Value(BaseKey, "DataDir"));
            Assert.Equal("Android", run.Value(BaseKey + @"\Config", "VmList"));
            string guid = run.Value(BaseKey, "UserGuid");
            // The boot parameters must embed the same UserGuid value that the installer stored
            // under the base key.
            Assert.Contains("GUID=" + guid, run.Value(BaseKey + @"\Guests\Android", "BootParameters"));
            Assert.Equal("tcp:5555:5555,tcp:6666:6666,tcp:7777:7777,tcp:9999:9999,udp:12000:12000", run.Value(BaseKey + @"\Guests\Android", "NetworkInboundRules"));
            Assert.Equal(Path.Combine(run.DataDir, "Android") + "\\Data.vdi", run.Value(BaseKey + @"\Guests\Android", "BlockDevice1Path"));
            // The driver's image path uses the \??\ NT path prefix in front of the installed file.
            Assert.Equal(@"\??\" + Path.Combine(run.InstallDir, "BstkDrv.sys"), run.Value(DriverKey, "ImagePath"));
            Assert.Equal(run.InstallDir + "\\", run.Value(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BrilaLix", "InstallLocation"));
            // The Run key of the current user is kept in the per-user registry files under
            // Home/.mono, so the agent's autostart entry is read from there.
            Assert.Contains("BrilaLixHD-Agent.exe", File.ReadAllText(Path.Combine(run.Home, ".mono", "registry", "CurrentUser",
                "software", "microsoft", "windows", "currentversion", "run", "values.xml")));
            // The firewall rule is checked through the .netsh file in Home.
            Assert.Contains("firewall name=BrilaLix Service", File.ReadAllText(Path.Combine(run.Home, ".netsh")));
            // Both shortcuts are looked for under the run's cwd folder, the desktop one directly
            // and the menu one under Programs.
            string cwd = Path.Combine(run.Root, "cwd");
            Assert.Contains("BrilaLixHD-RunApp.exe", File.ReadAllText(Path.Combine(cwd, "BrilaLix.lnk")));
            Assert.True(File.Exists(Path.Combine(cwd, "Programs", "BrilaLix", "BrilaLix.lnk")));
            // File association for .apk is read from the machine store's ClassesRoot files.
            Assert.Contains("BrilaLixHD-ApkHandler.exe", File.ReadAllText(Path.Combine(run.MachineStore, "ClassesRoot", "brilalix.apk", "shell", "open", "command", "values.xml")));
        }

        [Fact]
        public void RefusedInstallExitsWithItsCodeAndInstallsNothing()
        {
            InstallerRun relative = new InstallerRun();
            // A relative data folder is refused. The expected status 256 - 14 = 242 is how an
            // 8-bit process exit status shows a return code of -14.
            Assert.Equal(256 - 14, relative.Install(dataDir: "data"));
            Assert.False(Directory.Exists(relative.InstallDir));
            Assert.False(relative.KeyExists(BaseKey));

            InstallerRun pendingDelete = new InstallerRun();
            // A set DeleteFlag on the driver key must block the install before anything is
            // created. 256 - 30 = 226 is the status for a return code of -30.
            pendingDelete.SetValue("HKLM", DriverKey, "DeleteFlag", 1);
            Assert.Equal(256 - 30, pendingDelete.Install());
            Assert.False(Directory.Exists(pendingDelete.InstallDir));
            Assert.False(Directory.Exists(pendingDelete.DataDir));
            Assert.False(pendingDelete.KeyExists(BaseKey));
        }

        [Fact]
        public void UpgradeKeepsOldFoldersAndCarriesUserDataInstancesAndSnapshots()
        {
            // The three uuids use distinct leading digits, so each can be traced through the
            // rewritten files.
            XNamespace ns = "http://www.innotek.de/VirtualBox-settings";
            string userDataUuid = "{aaaaaaaa-0000-4000-8000-000000000001}";
            string snapshotUuid = "{bbbbbbbb-0000-4000-8000-000000000001}";
            string instanceUuid = "{cccccccc-0000-4000-8000-000000000001}";
            InstallerRun run = new InstallerRun();
            Assert.Equal(0, run.Install());
            string vmDir = Path.Combine(run.DataDir, "Android");
            File.WriteAllText(Path.Combine(vmDir, "Data.vdi"), "user data");
            File.WriteAllText(Path.Combine(vmDir, "SDCard.vdi"), "user sdcard");
            Directory.CreateDirectory(Path.Combine(vmDir, "Snapshots"));
            File.WriteAllText(Path.Combine(vmDir, "Snapshots", snapshotUuid + ".vdi"), "snapshot");
            XDocument bstk = XDocument.Load(Path.Combine(vmDir, "Android.bstk"));
            // The data disk's uuid is changed both on its HardDisk entry and on the Image that
            // refers to it, so the edited bstk stays consistent.
            XElement dataDisk = bstk.Descendants(ns + "HardDisk").Single(d => (string)d.Attribute("location") == "Data.vdi");
            bstk.Descendants(ns + "Image").Single(i => (string)i.Attribute("uuid") == (string)dataDisk.Attribute("uuid")).SetAttributeValue("uuid", userDataUuid);
            dataDisk.SetAttributeValue("uuid", userDataUuid);
            // Adds a differencing image under Snapshots as a child of the data disk; the upgrade
            // must move it and rewrite its location.
            dataDisk.Add(new XElement(ns + "HardDisk", new XAttribute("uuid", snapshotUuid), new XAttribute("location", @"Snapshots\" + snapshotUuid + ".vdi"), new XAttribute("format", "VDI")));
            File.WriteAllText(Path.Combine(vmDir, "Android.bstk"), bstk.ToString());
            Directory.CreateDirectory(Path.Combine(run.DataDir, "Android_1"));
            File.WriteAllText(Path.Combine(run.DataDir, "Android_1", "Data.vdi"), "instance data");
            // The second instance reuses the edited document and changes only the Machine uuid,
            // then is registered in the global MachineRegistry.
            bstk.Root.Element(ns + "Machine").SetAttributeValue("uuid", instanceUuid);
            File.WriteAllText(Path.Combine(run.DataDir, "Android_1", "Android_1.bstk"), bstk.ToString());
            XDocument global = XDocument.Load(Path.Combine(run.DataDir, "Manager", "BstkGlobal.xml"));
            global.Descendants(ns + "MachineRegistry").Single().Add(new XElement(ns + "MachineEntry", new XAttribute("uuid", instanceUuid),
                new XAttribute("src", run.DataDir + @"\Android_1\Android_1.bstk")));
            File.WriteAllText(Path.Combine(run.DataDir, "Manager", "BstkGlobal.xml"), global.ToString());
            // VmList is written as a multi-string so the upgrade sees both VMs.
            run.SetValue("HKLM", BaseKey + @"\Config", "VmList", new[] { "Android", "Android_1" });

            Assert.Equal(0, run.Install());

            // An upgrade renames the previous folders with a .old suffix instead of deleting them.
            Assert.True(Directory.Exists(run.InstallDir + ".old"));
            Assert.True(Directory.Exists(run.DataDir + ".old"));
            Assert.Equal("user data", File.ReadAllText(Path.Combine(vmDir, "Data.vdi")));
            Assert.Equal("user sdcard", File.ReadAllText(Path.Combine(vmDir, "SDCard.vdi")));
            XDocument newBstk = XDocument.Load(Path.Combine(vmDir, "Android.bstk"));
            XElement newDataDisk = newBstk.Descendants(ns + "HardDisk").Single(d => (string)d.Attribute("location") == "Data.vdi");
            Assert.Equal(userDataUuid, (string)newDataDisk.Attribute("uuid"));
            // The snapshot ends up as Data_0.vdi beside the data disk, with an absolute location.
            // The next assertions show its content moved and the Snapshots folder is gone.
            Assert.Equal(Path.Combine(vmDir, "Data_0.vdi"), (string)newDataDisk.Element(ns + "HardDisk").Attribute("location"));
            Assert.Equal("snapshot", File.ReadAllText(Path.Combine(vmDir, "Data_0.vdi")));
            Assert.False(Directory.Exists(Path.Combine(vmDir, "Snapshots")));
            Assert.Contains(instanceUuid, File.ReadAllText(Path.Combine(run.DataDir, "Manager", "BstkGlobal.xml")));
            Assert.True(File.Exists(Path.Combine(run.DataDir, "Android_1", "Android_1.bstk")));
            Assert.Equal("instance data", File.ReadAllText(Path.Combine(run.DataDir, "Android_1", "Data.vdi")));
            // The two-entry list written before the upgrade reads back as one comma-joined string,
            // so both VMs are kept in their order.
            Assert.Equal("Android,Android_1", run.Value(BaseKey + @"\Config", "VmList"));
        }

        [Fact]
        public void RollbackUndoesAFailedOrForcedInstall()
        {
            InstallerRun forced = new InstallerRun();
            // ForcedRollback in the current user's key makes the install fail, so the rollback
            // path runs.
            forced.SetValue("HKCU", "BrilaLix", "ForcedRollback", 1);
            Assert.NotEqual(0, forced.Install());
            AssertNothingInstalled(forced);

            InstallerRun noProgramData = new InstallerRun();
            // Lays out the installer without starting it, so ProgramData can be removed and the
            // install fails partway.
            noProgramData.LayOutInstaller();
            Directory.Delete(Path.Combine(noProgramData.AppDir, "ProgramData"), true);
            Assert.NotEqual(0, noProgramData.Start());
            AssertNothingInstalled(noProgramData);

            InstallerRun upgrade = new InstallerRun();
            Assert.Equal(0, upgrade.Install());
            File.WriteAllText(Path.Combine(upgrade.DataDir, "Android", "Data.vdi"), "user data");
            // Version 1 marks the existing install. After the forced rollback, Version reads "1"
            // again, showing the registry was restored.
            upgrade.SetValue("HKLM", BaseKey, "Version", 1);
            upgrade.SetValue("HKCU", "BrilaLix", "ForcedRollback", 1);
            Assert.NotEqual(0, upgrade.Install());
            Assert.Equal("user data", File.ReadAllText(Path.Combine(upgrade.DataDir, "Android", "Data.vdi")));
            // No .old folders remain, because rollback moves the originals back and keeps the
            // user's Data.vdi.
            Assert.False(Directory.Exists(upgrade.DataDir + ".old"));
            Assert.False(Directory.Exists(upgrade.InstallDir + ".old"));
            Assert.True(File.Exists(Path.Combine(upgrade.InstallDir, "BstkDrv.sys")));
            Assert.Equal("1", upgrade.Value(BaseKey, "Version"));
            Assert.Equal(upgrade.DataDir + "\\", upgrade.Value(BaseKey, "DataDir"));
        }

        /// <summary>
        /// Checks that neither registry key nor either folder exists after a failed install.
        /// </summary>
        private static void AssertNothingInstalled(InstallerRun run)
        {
            Assert.False(run.KeyExists(BaseKey));
            Assert.False(run.KeyExists(DriverKey));
            Assert.False(Directory.Exists(run.InstallDir));
            Assert.False(Directory.Exists(run.DataDir));
        }
    }
}
