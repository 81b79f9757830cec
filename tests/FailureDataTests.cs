/*
 * Checks that failure-data collection, run after an install followed by an upgrade, packs current
 * and previous state into one zip. The test installs twice, points RegistryManager at the values
 * the install wrote, and calls CollectGuestAndHostInfo with the tag "error". It then opens the
 * returned archive and checks its entries. These include directory listings, a registry export,
 * the current and old bstk files, both Manager folders and the engine log.
 */
using System;
using System.IO;
using System.IO.Compression;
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
            // The second install is an upgrade, which leaves the .old folders that the Old*
            // entries below are built from.
            Assert.Equal(0, run.Install());
            Assert.Equal(0, run.Install());
            // The values that install wrote, in this process's registry, which the call reads.
            RegistryManager.Instance.InstallDir = run.Value(RegistryManager.Instance.BaseKeyPath, "InstallDir");
            RegistryManager.Instance.DataDir = run.Value(RegistryManager.Instance.BaseKeyPath, "DataDir");
            // Determines which VM's bstk is collected; its name becomes Android_error.bstk in the
            // archive.
            RegistryManager.Instance.VmList = new[] { "Android" };
            // Prepends the repo's stubs/host directory using the Unix ':' separator, so any
            // program the collection starts by name is looked up there first.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(InstallerRun.RepoDir, "stubs", "host") + ":" + Environment.GetEnvironmentVariable("PATH"));
            InstallerProperties installerProperties = new InstallerProperties();
            installerProperties.LogFilePath = Path.Combine(run.Temp, "BrilaLixInstaller.log");

            // Removes a zip left by an earlier run, so the assertions can only pass on a newly
            // written archive.
            File.Delete(Path.Combine(Path.GetTempPath(), "InstallFailData.zip"));
            string zipPath = InstallationalStats.CollectGuestAndHostInfo(installerProperties, "error", false);

            Assert.Equal(Path.Combine(Path.GetTempPath(), "InstallFailData.zip"), zipPath);
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                // GetEntry returns null for a missing entry, so asking for an absent name makes
                // the test fail with an exception rather than an assertion.
                Func<string, string> entry = name => new StreamReader(zip.GetEntry(name).Open()).ReadToEnd();
                Assert.Contains("BstkDrv.sys", entry("InstallDirList_error.txt"));
                string dataList = entry("DataDirList_error.txt");
                Assert.Contains("Android.bstk", dataList);
                Assert.Contains("BstkGlobal.xml", dataList);
                Assert.Contains("Android.bstk", entry("OldDataDirList_error.txt"));
                // The stored DataDir ends with a backslash, and the .reg text doubles each
                // backslash. The expected line therefore ends with DataDir, two backslashes and a
                // closing quote.
                Assert.Contains("\"DataDir\"=\"" + run.DataDir + "\\\\\"", entry("HKLMBrilaLix_error.txt"));
                Assert.Contains("<Machine", entry("Android_error.bstk"));
                Assert.Contains("<Machine", entry("OldAndroid_error.bstk"));
                // The Manager folder is stored as a subfolder of the archive, not as a single
                // file.
                Assert.NotNull(zip.GetEntry("Manager_error/BstkGlobal.xml"));
                Assert.NotNull(zip.GetEntry("OldManager_error/BstkGlobal.xml"));
                Assert.Contains("Installation successfully completed", entry("engineinstaller.log"));
            }
        }
    }
}
