/*
 * Xunit checks of the shared pieces whose results other code reads back: RegistryManager's values
 * under Software\BrilaLix, ServiceManager's entries in the service database, Logger's text, UUID's
 * GUID backup and Features' mask split. The facts act on this process's registry and on the
 * RegistryManager singleton, so their state carries across facts. The assembly attribute in
 * InstallerRun makes them run one at a time.
 */
using System;
using System.IO;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.Common.Interop;
using Microsoft.Win32;
using Xunit;

namespace BrilaLix.renviNo.Tests
{
    /// <summary>
    /// The common pieces whose results the installer and the product read back.
    /// </summary>
    public class CommonTests
    {
        [Fact]
        public void RegistryManagerWritesBaseConfigAndGuestKeys()
        {
            // ReInit comes first so that mVmKeys has an entry for Android_3 before it is indexed
            // below. Android_9 is not in this list, which the last assert relies on.
            RegistryManager.Instance.ReInit(new[] { "Android", "Android_3" });
            // The trailing backslash is kept exactly as given, and InstallDir is read back from
            // the base key, not from Config.
            RegistryManager.Instance.InstallDir = @"/opt/brilalix\";
            RegistryManager.Instance.VmList = new[] { "Android", "Android_3" };
            RegistryManager.Instance.GLES3 = true;
            RegistryManager.Instance.mVmKeys["Android_3"].BstAndroidPort = 10029;

            Assert.Equal(@"/opt/brilalix\", Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\BrilaLix", "InstallDir", null));
            Assert.Equal(new[] { "Android", "Android_3" }, Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\BrilaLix\Config", "VmList", null));
            // GLES3 is a bool property but is stored as the DWORD 1, and reading it back gives
            // true.
            Assert.Equal(1, Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\BrilaLix\Config", "GLES3", null));
            Assert.Equal(10029, Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\BrilaLix\Guests\Android_3", "BstAndroidPort", null));
            Assert.True(RegistryManager.Instance.GLES3);
            // Indexing mVmKeys with a name that was not passed to ReInit throws
            // KeyNotFoundException before any registry write.
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => RegistryManager.Instance.mVmKeys["Android_9"].Memory = 1);
        }

        [Fact]
        public void ServiceManagerRecordsDriversAndServicesInTheServiceDatabase()
        {
            string servicesKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\";
            ServiceManager.InstallKernelDriver("TestDrv", "Test Driver", "/opt/brilalix/BstkDrv.sys");
            ServiceManager.Install("TestSvc", "Test Service", "/opt/brilalix/Svc.exe");

            // A kernel driver's ImagePath gets the \??\ prefix and its Type is 1, whereas the
            // service's path is wrapped in double quotes.
            Assert.Equal(@"\??\/opt/brilalix/BstkDrv.sys", Registry.GetValue(servicesKey + "TestDrv", "ImagePath", null));
            Assert.Equal(1, Registry.GetValue(servicesKey + "TestDrv", "Type", null));
            Assert.Equal("\"/opt/brilalix/Svc.exe\"", Registry.GetValue(servicesKey + "TestSvc", "ImagePath", null));
            // Installing under a name that already exists throws InvalidOperationException rather
            // than overwriting the entry.
            Assert.Throws<InvalidOperationException>(() => ServiceManager.Install("TestSvc", "Test Service", "/opt/brilalix/Svc.exe"));

            ServiceManager.Uninstall("TestDrv", true);
            ServiceManager.Uninstall("TestSvc", false);
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\TestDrv"));
            // Removing a service a second time throws ArgumentException.
            Assert.Throws<ArgumentException>(() => ServiceManager.Uninstall("TestSvc", false));
        }

        [Fact]
        public void LoggerFormatsOnlyWhenGivenArguments()
        {
            // Without arguments the message is written verbatim, so the JSON braces survive. With
            // arguments it is formatted, and the Error call below, whose format string is invalid,
            // is expected to log the raw text followed by a space and its argument.
            Logger.Info("json {\"engine\":\"plus\"} kept");
            Logger.Info("port {0} of {1}", 9999, "Android");
            Logger.Error("bad format {x}", 1);

            string log = File.ReadAllText(Logger.LogFilePath);
            Assert.Contains("INFO [", log);
            Assert.Contains("json {\"engine\":\"plus\"} kept", log);
            Assert.Contains("port 9999 of Android", log);
            Assert.Contains("bad format {x} 1", log);
        }

        [Fact]
        public void GuidOutlivesTheRegistryWipeBetweenInstalls()
        {
            // Both keys are cleared first, so the first call finds no GUID anywhere and reports it
            // as new.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\BrilaLixGuid", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\BrilaLix", false);
            string first, second;
            bool isFirstNew, isSecondNew;

            UUID.GetGuidAndMakeBackup(out first, out isFirstNew);
            // Only Software\BrilaLix is wiped between the calls. Software\BrilaLixGuid stays, so
            // the second call returns the same GUID and reports it as not new.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\BrilaLix", false);
            UUID.GetGuidAndMakeBackup(out second, out isSecondNew);

            Assert.True(isFirstNew);
            Assert.False(isSecondNew);
            Assert.Equal(first, second);
        }

        [Fact]
        public void FeatureMaskSplitsIntoHighAndLowHalves()
        {
            uint high, low;
            // 0x8000000100000002 splits into its upper 32 bits, 0x80000001, and its lower 32 bits,
            // 2. Setting the top bit checks that the high half keeps it as an unsigned value.
            Features.GetHighLowFeatures(0x8000000100000002ul, out high, out low);

            Assert.Equal(0x80000001u, high);
            Assert.Equal(2u, low);
        }
    }
}
