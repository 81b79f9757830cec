/*
 * Calls the installer library directly for its service and VM-settings steps. One step refuses to
 * go on while a service key is flagged for deletion, one registers the kernel driver at the
 * install folder, and one fills VM and global settings files from ".in" templates. DeployedPayload
 * copies the payload's ProgramFiles and ProgramData trees into scratch folders and puts the
 * Windows 10 driver at the install folder's root. Service keys are written straight into HKLM and
 * removed where the case ends.
 */
using System.IO;
using System.Xml;
using BrilaLix.renviNo.InstallerUtils;
using Microsoft.Win32;
using Xunit;

namespace BrilaLix.renviNo.Tests
{
    /// <summary>
    /// The service and VM configuration rules of the installer's library.
    /// </summary>
    public class InstallerUtilsTests
    {
        /// <summary>
        /// Service key of the kernel driver, read for its ImagePath and DisplayName.
        /// </summary>
        const string DriverKey = @"SYSTEM\CurrentControlSet\Services\BrilaLixDrv";

        private static InstallerProperties DeployedPayload()
        {
            string root = InstallerRun.NewScratchDir();
            InstallerProperties installerProperties = new InstallerProperties();
            installerProperties.InstallDir = Path.Combine(root, "inst");
            installerProperties.DataDir = Path.Combine(root, "data");
            Common.Utils.CopyRecursive(Path.Combine(InstallerRun.RepoDir, "stubs", "payload", "ProgramFiles"), installerProperties.InstallDir);
            Common.Utils.CopyRecursive(Path.Combine(InstallerRun.RepoDir, "stubs", "payload", "ProgramData"), installerProperties.DataDir);
            // Copies the amd64 Windows 10 driver to the name and place that the driver
            // registration is expected to point at.
            File.Copy(Path.Combine(installerProperties.InstallDir, "amd64", "BstkDrvWin10.sys"), Path.Combine(installerProperties.InstallDir, "BstkDrv.sys"));
            return installerProperties;
        }

        [Fact]
        public void ServiceMarkedForDeletionStopsTheInstall()
        {
            string logRotatorKey = @"SYSTEM\CurrentControlSet\Services\BrilaLixLogRotator";
            // A DeleteFlag of 1 on the log rotator's service key makes the check return -30; the
            // flag set to 0 gives 0.
            Registry.LocalMachine.CreateSubKey(logRotatorKey).SetValue("DeleteFlag", 1);
            Assert.Equal(-30, BrilalixServices.CheckForBrilaLixServicesMarkForDeletion());

            Registry.LocalMachine.CreateSubKey(logRotatorKey).SetValue("DeleteFlag", 0);
            Assert.Equal(0, BrilalixServices.CheckForBrilaLixServicesMarkForDeletion());
            Registry.LocalMachine.DeleteSubKeyTree(logRotatorKey);
        }

        [Fact]
        public void DriverIsKeptAtTheInstallDirAndReinstalledFromAnotherPath()
        {
            // Starts with no driver key; the false argument stops an exception when the key is
            // already absent.
            Registry.LocalMachine.DeleteSubKeyTree(DriverKey, false);
            InstallerProperties installerProperties = DeployedPayload();
            // Pre-registers the driver at another path, with display name "old", so the install
            // has to replace it.
            Common.ServiceManager.InstallKernelDriver("BrilaLixDrv", "old", "/elsewhere/BstkDrv.sys");

            Assert.Equal(0, new BrilalixServices(installerProperties).InstallServices());
            // The ImagePath must be the \??\ object-path prefix followed by the install folder's
            // BstkDrv.sys.
            Assert.Equal(@"\??\" + Path.Combine(installerProperties.InstallDir, "BstkDrv.sys"), Registry.LocalMachine.OpenSubKey(DriverKey).GetValue("ImagePath"));

            // Once the driver already points at the install folder, a second install leaves its
            // key untouched, so the changed DisplayName survives.
            Registry.LocalMachine.OpenSubKey(DriverKey, true).SetValue("DisplayName", "kept");
            Assert.Equal(0, new BrilalixServices(installerProperties).InstallServices());
            Assert.Equal("kept", Registry.LocalMachine.OpenSubKey(DriverKey).GetValue("DisplayName"));
        }

        [Fact]
        public void VmConfigsAreFilledFromTheirTemplates()
        {
            InstallerProperties installerProperties = DeployedPayload();
            BrilalixServices brilalixServices = new BrilalixServices(installerProperties);
            string bstkFile = Path.Combine(installerProperties.DataDir, "Android", "Android.bstk");

            // The global file gets a machine entry pointing at the VM's settings file, and the VM
            // file is filled from Android.bstk.in.
            Assert.True(brilalixServices.InstallVirtualBoxConfig(installerProperties.DataDir));
            Assert.True(brilalixServices.InstallVmConfig(installerProperties.InstallDir, installerProperties.DataDir));

            Assert.Contains("src=\"" + installerProperties.DataDir + "\\Android\\Android.bstk\"", File.ReadAllText(Path.Combine(installerProperties.DataDir, "Manager", "BstkGlobal.xml")));
            string bstk = File.ReadAllText(bstkFile);
            // Template placeholders are marked with "@@"; none may remain after filling.
            Assert.DoesNotContain("@@", bstk);
            // Filled values become absolute paths under the install and data folders.
            Assert.Contains("value=\"" + Path.Combine(installerProperties.InstallDir, "HD-Plus-Devices.dll") + "\"", bstk);
            Assert.Contains("hostPath=\"" + Path.Combine(installerProperties.DataDir, "UserData\\InputMapper\\Android") + "\"", bstk);

            // An existing VM settings file is left as the user wrote it when the config is
            // installed again.
            File.WriteAllText(bstkFile, "user settings");
            Assert.True(brilalixServices.InstallVmConfig(installerProperties.InstallDir, installerProperties.DataDir));
            Assert.Equal("user settings", File.ReadAllText(bstkFile));
        }

        [Fact]
        public void PartialUpgradeInsertsTheUpdateDiskAndAttachment()
        {
            InstallerProperties installerProperties = DeployedPayload();
            installerProperties.IsPartialUpgrade = true;

            // Partial upgrade adds the Update.vdi disk with a fixed uuid and attaches it.
            Assert.True(new BrilalixServices(installerProperties).InstallVmConfig(installerProperties.InstallDir, installerProperties.DataDir));

            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(installerProperties.DataDir, "Android", "Android.bstk"));
            // XPath needs a prefix for elements in the default namespace, so "v" is bound to the
            // settings namespace.
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("v", "http://www.innotek.de/VirtualBox-settings");
            string uuid = "{26872de0-065d-403e-b019-fa04012faa87}";
            Assert.Equal("Update.vdi", doc.SelectSingleNode("//v:HardDisks/v:HardDisk[@uuid='" + uuid + "']/@location", ns).Value);
            // The attachment goes on the second storage controller, at port 5.
            Assert.Equal("5", doc.SelectSingleNode("//v:StorageController[2]/v:AttachedDevice[v:Image/@uuid='" + uuid + "']/@port", ns).Value);
        }

        [Fact]
        public void BrokenTemplatesAreRefused()
        {
            InstallerProperties installerProperties = DeployedPayload();
            BrilalixServices brilalixServices = new BrilalixServices(installerProperties);
            // The VM template is malformed (Machine is never closed) and the global template is
            // deleted.
            File.WriteAllText(Path.Combine(installerProperties.DataDir, "Android", "Android.bstk.in"), "<VirtualBox><Machine></VirtualBox>");
            File.Delete(Path.Combine(installerProperties.DataDir, "Manager", "BstkGlobal.xml.in"));

            // Both steps return false, and no half-written VM settings file is left behind.
            Assert.False(brilalixServices.InstallVmConfig(installerProperties.InstallDir, installerProperties.DataDir));
            Assert.False(File.Exists(Path.Combine(installerProperties.DataDir, "Android", "Android.bstk")));
            Assert.False(brilalixServices.InstallVirtualBoxConfig(installerProperties.DataDir));
        }
    }
}
