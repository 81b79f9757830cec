/*
 * Checks InstallationalStats.CollectGuestAndHostInfo after a real install followed by an upgrade
 * in a scratch folder. The values the installer wrote to its own store are copied into this
 * process's RegistryManager, and the files collected under the InstallFailData folder in the temp
 * path are then inspected.
 */
using System;
using System.IO;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.InstallerUtils;
using Xunit;

namespace BrilaLix.renviNo.Tests
{
    public class FailureDataTests
    {
        [Fact]
        public void CollectGuestAndHostInfoGathersTheUpgradedInstall()
        {
            InstallerRun run = new InstallerRun();
            // The second run installs over the first; the Old-prefixed files asserted below are
            // expected to come from this upgrade.
            Assert.Equal(0, run.Install());
            Assert.Equal(0, run.Install());
            // The values that install wrote, in this process's registry, which the call reads.
            RegistryManager.Instance.InstallDir = run.Value(RegistryManager.Instance.BaseKeyPath, "InstallDir");
            RegistryManager.Instance.DataDir = run.Value(RegistryManager.Instance.BaseKeyPath, "DataDir");
            RegistryManager.Instance.VmList = new[] { "Android" };
            Environment.SetEnvironmentVariable("PATH", Path.Combine(InstallerRun.RepoDir, "stubs", "host") + ":" + Environment.GetEnvironmentVariable("PATH"));
            InstallerProperties installerProperties = new InstallerProperties();
            installerProperties.LogFilePath = Path.Combine(run.Temp, "BrilaLixInstaller.log");

            string zipPath = InstallationalStats.CollectGuestAndHostInfo(installerProperties, "error", false);

            // The files are expected in a fixed folder named InstallFailData under the temp path,
            // and the returned path is that folder name plus .zip.
            string dir = Path.Combine(Path.GetTempPath(), "InstallFailData");
            Assert.Equal(dir + ".zip", zipPath);
            Assert.Contains("BstkDrv.sys", File.ReadAllText(Path.Combine(dir, "InstallDirList_error.txt")));
            string dataList = File.ReadAllText(Path.Combine(dir, "DataDirList_error.txt"));
            Assert.Contains("Android.bstk", dataList);
            Assert.Contains("BstkGlobal.xml", dataList);
            Assert.Contains("Android.bstk", File.ReadAllText(Path.Combine(dir, "OldDataDirList_error.txt")));
            // The exported registry text doubles backslashes, so DataDir, stored with a trailing
            // backslash, is expected to end in two backslashes before the closing quote.
            Assert.Contains("\"DataDir\"=\"" + run.DataDir + "\\\\\"", File.ReadAllText(Path.Combine(dir, "HKLMBrilaLix_error.txt")));
            Assert.Contains("<Machine", File.ReadAllText(Path.Combine(dir, "Android_error.bstk")));
            Assert.Contains("<Machine", File.ReadAllText(Path.Combine(dir, "OldAndroid_error.bstk")));
            Assert.True(File.Exists(Path.Combine(dir, "Manager_error", "BstkGlobal.xml")));
            Assert.True(File.Exists(Path.Combine(dir, "OldManager_error", "BstkGlobal.xml")));
            Assert.Contains("Installation successfully completed", File.ReadAllText(Path.Combine(dir, "engineinstaller.log")));
        }
    }
}
