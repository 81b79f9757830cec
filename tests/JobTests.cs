using System.IO;
using Xunit;

namespace BrilaLix.renviNo.Tests
{
    /// <summary>
    /// The installer's jobs, each through the built exe as a user starts it.
    /// </summary>
    public class JobTests
    {
        const string BaseKey = @"Software\BrilaLix";
        const string DriverKey = @"SYSTEM\CurrentControlSet\Services\BrilaLixDrv";

        [Fact]
        public void FreshInstallDeploysPayloadDriverConfigsAndRegistry()
        {
            InstallerRun run = new InstallerRun();

            Assert.Equal(0, run.Install());

            Assert.Equal("stand-in BstkDrvWin10.sys", File.ReadAllText(Path.Combine(run.InstallDir, "BstkDrv.sys")).Trim());
            Assert.True(File.Exists(Path.Combine(run.InstallDir, "BrilaLixBstkSVC.exe")));
            Assert.True(File.Exists(Path.Combine(run.InstallDir, "ProductLogo.ico")));
            string global = File.ReadAllText(Path.Combine(run.DataDir, "Manager", "BstkGlobal.xml"));
            Assert.Contains(run.DataDir + "\\Android\\Android.bstk", global);
            string bstk = File.ReadAllText(Path.Combine(run.DataDir, "Android", "Android.bstk"));
            Assert.DoesNotContain("@@", bstk);
            Assert.Contains("UserData\\SharedFolder\\Android", bstk);
            Assert.True(Directory.Exists(Path.Combine(run.DataDir, "UserData", "SharedFolder", "Android")));
            Assert.True(Directory.Exists(Path.Combine(run.DataDir, "UserData", "InputMapper", "Android")));

            Assert.Equal(run.InstallDir + "\\", run.Value(BaseKey, "InstallDir"));
            Assert.Equal(run.DataDir + "\\", run.Value(BaseKey, "DataDir"));
            Assert.Equal("Android", run.Value(BaseKey + @"\Config", "VmList"));
            string guid = run.Value(BaseKey, "UserGuid");
            Assert.Contains("GUID=" + guid, run.Value(BaseKey + @"\Guests\Android", "BootParameters"));
            Assert.Equal("tcp:5555:5555,tcp:6666:6666,tcp:7777:7777,tcp:9999:9999,udp:12000:12000", run.Value(BaseKey + @"\Guests\Android", "NetworkInboundRules"));
            Assert.Equal(Path.Combine(run.DataDir, "Android") + "\\Data.vdi", run.Value(BaseKey + @"\Guests\Android", "BlockDevice1Path"));
            Assert.Equal(@"\??\" + Path.Combine(run.InstallDir, "BstkDrv.sys"), run.Value(DriverKey, "ImagePath"));
            Assert.Equal(run.InstallDir + "\\", run.Value(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BrilaLix", "InstallLocation"));
            Assert.Contains("BrilaLixHD-Agent.exe", File.ReadAllText(Path.Combine(run.Home, ".mono", "registry", "CurrentUser",
                "software", "microsoft", "windows", "currentversion", "run", "values.xml")));
            Assert.Contains("firewall name=BrilaLix Service", File.ReadAllText(Path.Combine(run.Home, ".netsh")));
        }

        [Fact]
        public void RefusedInstallExitsWithItsCodeAndInstallsNothing()
        {
            InstallerRun relative = new InstallerRun();
            Assert.Equal(256 - 14, relative.Install(dataDir: "data"));
            Assert.False(Directory.Exists(relative.InstallDir));
            Assert.False(relative.KeyExists(BaseKey));

            InstallerRun pendingDelete = new InstallerRun();
            pendingDelete.SetDword("HKLM", DriverKey, "DeleteFlag", 1);
            Assert.Equal(256 - 30, pendingDelete.Install());
            Assert.False(Directory.Exists(pendingDelete.InstallDir));
            Assert.False(Directory.Exists(pendingDelete.DataDir));
            Assert.False(pendingDelete.KeyExists(BaseKey));
        }
    }
}
