/*
 * Installs, checks and removes the kernel driver and the Windows services the installer manages,
 * and fills in VM configuration files from their .in templates. InstallServices is the entry
 * point: when the driver file sits in the install directory it runs InstallPlusDriver. That
 * installs the driver unless one of the same name already runs from this directory, then writes
 * the global config (skipped on upgrades) and the per-VM config. Steps report failure as
 * InstallerCodes values cast to int, with 0 meaning success. UninstallBrilalixServices removes
 * each service in turn and logs and skips errors, so one failure does not block the rest. The two
 * XML-mapped classes at the end describe boot elements of a settings document.
 */
using System;
using System.IO;
using System.Security;
using System.ServiceProcess;
using BrilaLix.renviNo.Common;
using Microsoft.Win32;
using System.Management;
using System.Xml;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BrilaLix.renviNo.InstallerUtils
{
    public class BrilalixServices
    {
        /// <summary>
        /// Supplies InstallDir, DataDir, VmList and the upgrade flags that choose which install
        /// steps run.
        /// </summary>
        private readonly InstallerProperties installerProperties;

        public BrilalixServices(InstallerProperties installerProperties)
        {
            this.installerProperties = installerProperties;
        }

        /// <summary>
        /// Derives a service's install directory from its registry ImagePath, or returns null when
        /// the path contains neither ".sys" nor ".exe".
        /// </summary>
        private string GetInstallDirOfService(string servicePath)
        {
            int startIndex = servicePath.IndexOf(".sys");
            if (startIndex != -1)
            {
                string driverPath = servicePath.Substring(4, startIndex);
                return Path.GetDirectoryName(driverPath);
            }
            // Service paths are cut just after ".exe", so arguments and quotes are dropped; e.g.
            // "\"C:\App\svc.exe\" -x" becomes C:\App\svc.exe, whose directory is C:\App.
            startIndex = servicePath.IndexOf(".exe");
            if (startIndex == -1)
            {
                return null;
            }
            string serviceExePath = servicePath.Substring(0, startIndex + 4).Replace("\"", "");
            return Path.GetDirectoryName(serviceExePath);
        }

        /// <summary>
        /// Returns the ImagePath value under HKLM\system\CurrentControlSet\services\&lt;name&gt;. A
        /// missing key leaves regKey null, so GetValue throws and the catch returns null; a missing
        /// value also yields null.
        /// </summary>
        private string GetImagePathOfService(string serviceName)
        {
            try
            {
                Logger.Info("checking for marked for deletion flag in service {0}", serviceName);
                string serviceKey = "system\\CurrentControlSet\\services";
                string serviceKeyPath = Path.Combine(serviceKey, serviceName);
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(serviceKeyPath))
                {
                    return (string)regKey.GetValue("ImagePath");
                }
            }
            catch (Exception e)
            {
                Logger.Error("Could not get the image path for service {0} : ex:{1}", serviceName, e.ToString());
                return null;
            }
        }

        /// <summary>
        /// False when the image path cannot be read or when its directory differs from InstallDir.
        /// The comparison is an exact, case-sensitive string match, so C:\App and C:\App\ do not
        /// match.
        /// </summary>
        private bool CheckIfInstalledServicePathAndInstallDirPathMatch(string serviceName)
        {
            Logger.Info("Checking install dir path for {0}", serviceName);
            string servicePath = GetImagePathOfService(serviceName);
            if (servicePath == null)
            {
                Logger.Error("The code checking image path of service returned null");
                return false;
            }
            string installDir = GetInstallDirOfService(servicePath);
            if (installDir != installerProperties.InstallDir)
            {
                Logger.Error("Service {0} is already installed but at incorrect path {1}, required path is {2}",
                    serviceName, installDir, installerProperties.InstallDir);
                return false;
            }
            return true;
        }

        /// <summary>
        /// True only when a service with this name exists (compared case-insensitively) and runs
        /// from InstallDir. A same-named service at another path returns false, so the caller
        /// reinstalls it; InstallDriver removes the old one first.
        /// </summary>
        private bool IsServiceAlreadyExists(ServiceController[] services, string serviceName, bool startService)
        {
            Logger.Info("Checking if service with name already exists {0} on user machine", serviceName);
            try
            {
                foreach (ServiceController s in services)
                {
                    if (s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Info("service {0} already exists would skip service creation", serviceName);
                        if (!CheckIfInstalledServicePathAndInstallDirPathMatch(s.ServiceName))
                        {
                            return false;
                        }
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Info("Caught exception in checking if service {0} is installed ex:{1}", serviceName, e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Returns 0 when the driver file is absent, as nothing is installed then. Otherwise it
        /// returns InstallPlusDriver's code.
        /// </summary>
        public int InstallServices()
        {
            string installDir = installerProperties.InstallDir;
            string dataDir = installerProperties.DataDir;
            Logger.Info("In InstallServicesAndCreateResources");
            ServiceController[] drvServices = ServiceController.GetDevices();
            
            // Checks if BstkDrv.sys is present in the folder of installation. If present, then install driver and all other files
            if (File.Exists(Path.Combine(installDir, "BstkDrv.sys")))
            {
                int retVal = 0;
                try
                {
                    // An exception here is only logged and leaves retVal at 0, so this method then
                    // reports success.
                    retVal = InstallPlusDriver(installDir, dataDir, drvServices);
                }
                catch (Exception e)
                {
                    Logger.Error("Error in plus deployment production... Err : " + e.Message);
                }
                Logger.Info("legacy reason : " + retVal);
                if (retVal != 0)
                {
                    try
                    {
                        // Only for logging the code's name: an int with no matching InstallerCodes
                        // member prints as its number.
                        InstallerCodes code = (InstallerCodes)retVal;
                        Logger.Info("Install failed due to : " + code.ToString());
                    }
                    catch { }
                    
                    return retVal;
                }
            }
            return 0;
        }

        /// <summary>
        /// Stops and uninstalls the per-VM service for each name in VmList, then the log rotator.
        /// StopAndUninstallService catches its own errors, so the outer catch only sees failures
        /// from enumerating VmList or building names.
        /// </summary>
        private void UninstallingOlderServices()
        {
            try
            {
                foreach (string vmName in installerProperties.VmList)
                {
                    string serviceName = Strings.GetHDPlusAndroidServiceName(vmName);
                    Logger.Info("Uninstalling {0}", serviceName);
                    StopAndUninstallService(serviceName);
                }
                // Logrotator
                {
                    string serviceName = Strings.BstLogRotatorServiceName;
                    StopAndUninstallService(serviceName);
                }
            }
            catch (Exception e)
            {
                Logger.Info("Failed to uninstall Plus Service with err: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Builds BstkGlobal.xml from BstkGlobal.xml.in in DataDir\Manager, rewriting the file on
        /// every call. It returns false if the template cannot be read or the output cannot be
        /// written.
        /// </summary>
        public bool InstallVirtualBoxConfig(string dataDir)
        {
            Logger.Info("InstallVirtualBoxConfig()");
            string inDir = Path.Combine(dataDir, "Manager");
            string outDir = Path.Combine(dataDir, "Manager");
            string outFile = Path.Combine(outDir, "BstkGlobal.xml");
            string inFile = Path.Combine(inDir, "BstkGlobal.xml.in");

            string data = null;
            try
            {
                using (StreamReader sr = new StreamReader(inFile))
                {
                    data = sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Cannot read '" + inFile + "': " + e);
                return false;
            }

            string output = data;
            // The placeholder gets DataDir with a trailing backslash, XML-escaped; e.g. C:\Data
            // becomes C:\Data\. Escaping keeps characters such as & from breaking the XML.
            output = output.Replace("@@USER_DEFINED_DIR@@", SecurityElement.Escape(dataDir + "\\"));

            try
            {
                using (StreamWriter sw = new StreamWriter(outFile))
                {
                    sw.Write(output);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Cannot write '" + outFile + "': " + e);
                return false;
            }
            return true;
        }

        
        /// <summary>
        /// Creates Android.bstk from its .in template in DataDir\Android and keeps an existing
        /// Android.bstk untouched. Each placeholder is replaced with an XML-escaped value, and the
        /// result must parse as XML before it is saved.
        /// </summary>
        public bool InstallVmConfig(string installDir, string dataDir)
        {
            Logger.Info("InstallVmConfig()");
            string outDir = Path.Combine(dataDir, "Android");
            string outFile = Path.Combine(outDir, "Android.bstk");
            string inFile = Path.Combine(outDir, "Android.bstk.in");
            string data = null;
            if (File.Exists(outFile))
            {
                Logger.Info("Android.bstk file already present for default vm...not creating it");
                return true;
            }
            try
            {
                using (StreamReader sr = new StreamReader(inFile))
                {
                    data = sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Logger.Info("Cannot read '" + inFile + "': " + e);
                return false;
            }

            string output = data;
            output = output.Replace("@@HD_PLUS_DEVICES_DLL_PATH@@", SecurityElement.Escape(Path.Combine(installDir, "HD-Plus-Devices.dll")));

            // When the Documents folder path is empty, the placeholder is removed, so no
            // shared-folder element is added; the Pictures block below does the same.
            string docDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (!String.IsNullOrEmpty(docDir))
            {
                string sharedFolder = String.Format("<SharedFolder name=\"Documents\" hostPath=\"{0}\" writable=\"true\" autoMount=\"false\"/>", SecurityElement.Escape(docDir));
                output = output.Replace("@@USER_DOCUMENTS_FOLDER@@", sharedFolder);
            }
            else
            {
                output = output.Replace("@@USER_DOCUMENTS_FOLDER@@", "");
            }

            string picDir = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (!String.IsNullOrEmpty(picDir))
            {
                string sharedFolder = String.Format("<SharedFolder name=\"Pictures\" hostPath=\"{0}\" writable=\"true\" autoMount=\"false\"/>", SecurityElement.Escape(picDir));
                output = output.Replace("@@USER_PICTURES_FOLDER@@", sharedFolder);
            }
            else
            {
                output = output.Replace("@@USER_PICTURES_FOLDER@@", "");
            }

            output = output.Replace("@@INPUT_MAPPER_FOLDER@@", SecurityElement.Escape(Path.Combine(dataDir, "UserData\\InputMapper\\Android")));

            output = output.Replace("@@BST_SHARED_FOLDER@@", SecurityElement.Escape(Path.Combine(dataDir, "UserData\\SharedFolder\\Android")));
            output = output.Replace("@@BST_VM_MEMORY_SIZE@@",
                    SecurityElement.Escape(Utils.GetAndroidVMMemory(true).ToString()));

            try
            {
                //inserting differencing image entry in android.bstk
                if (installerProperties.IsPartialUpgrade)
                {
                    string hardDiskStartString = "<HardDisks>";
                    string hardDiskEndString = "</AttachedDevice>";
                    // The +1 steps one character past the end of the opening tag, so the new disk
                    // entry lands after it.
                    int index = output.IndexOf(hardDiskStartString) + hardDiskStartString.Length + 1;
                    int storageControllerStartIndex = output.LastIndexOf(hardDiskEndString) + hardDiskEndString.Length + 1;
                    string diffHDDDevice = "\n\t\t<HardDisk uuid=\"{26872de0-065d-403e-b019-fa04012faa87}\" location=\"Update.vdi\" format=\"VDI\" type=\"Normal\"/>";
                    string diffhdd = "\n\t\t<AttachedDevice type=\"HardDisk\" port=\"5\" device=\"0\">\n\t\t  <Image uuid=\"{26872de0-065d-403e-b019-fa04012faa87}\"/>\n\t\t</AttachedDevice>";
                    // The insert at the later position (after the last </AttachedDevice>) is done
                    // first. Inserting at the earlier index first would shift the text and leave
                    // storageControllerStartIndex pointing at the wrong place.
                    output = output.Insert(storageControllerStartIndex, diffhdd);
                    output = output.Insert(index, diffHDDDevice);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to insert strings in android.bstk file. Err : " + e.ToString());
                return false;
            }

            try
            {
                // Parsing the text checks that the filled template is well-formed XML; if not, the
                // exception leads to false and no file is written.
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs or entities named in the text are not fetched
                // while it is parsed.
                doc.XmlResolver = null;
                doc.LoadXml(output);
                doc.Save(outFile);
            }
            catch (Exception e)
            {
                Logger.Info("Cannot write '" + outFile + "': " + e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the install steps in order and stops at the first failure, returning its
        /// InstallerCodes value: driver file check, driver install, global config, then VM config.
        /// </summary>
        private int InstallPlusDriver(string installDir, string dataDir, ServiceController[] drvServices)
        {
            Logger.Info("In InstallPlusServices");
            string driverName = Strings.BstHDPlusDrvName;
            string driverDisplayName = Strings.BstHDPlusDrvDisplayName;
            string driverPath = Path.Combine(installDir, "BstkDrv.sys");
            
            if (!File.Exists(driverPath))
            {
                Logger.Error($"No File : {driverPath}");
                Logger.Info("Ignoring this case as will switch to hd build");
                return (int)InstallerCodes.DriverFileMissing;
            }

            Logger.Info("the driver name is {0} and driverDisplayName is {1}", driverPath, driverDisplayName);

            // A driver already installed from InstallDir is left as is; in that case the success
            // message below is logged without any install.
            if (!IsServiceAlreadyExists(drvServices, driverName, false))
            {
                Logger.Info("Installing Driver (HD Plus)");
                if (!InstallDriver(driverName, driverPath, driverDisplayName))
                {
                    Logger.Info("Failed to install plus driver");
                    return (int)InstallerCodes.DriverInstallFailed;
                }
            }
            Logger.Info("Successfully Installed Driver");
            // Upgrades keep the existing BstkGlobal.xml; the VM config step below runs in both
            // cases, though InstallVmConfig itself keeps an existing Android.bstk.
            if (!installerProperties.IsUpgradeScenario)
            {
                Logger.Info("Installing BstkGlobalXmlConfig");
                if (!InstallVirtualBoxConfig(dataDir))
                {
                    Logger.Info("Throwing error cannot create bstkglobal from in file");
                    return (int)InstallerCodes.VirtualBoxConfigCreationFailed;
                }
            }
            Logger.Info("Installing VMConfig");
            if (!InstallVmConfig(installDir, dataDir))
            {
                Logger.Info("Throwing error cannot create android.bstk from in file");
                return (int)InstallerCodes.VmConfigCreationFailed;
            }
            return 0;
        }

        /// <summary>
        /// Any existing driver of this name is stopped and removed first, with errors ignored,
        /// since none may exist. Only a failure of the kernel driver install makes this return
        /// false.
        /// </summary>
        private bool InstallDriver(string driverName, string driverPath, string driverDisplayName)
        {
            Logger.Info("Install Driver start");
            try
            {
                StopService(driverName);
                UninstallService(driverName, true);
            }
            catch (Exception e)
            {
                Logger.Info("Ignore Error, when stopping and uninstalling driver ex : {0}", e.ToString());
            }
            try
            {
                ServiceManager.InstallKernelDriver(driverName, driverDisplayName, driverPath);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Error Occured, Err: {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Removes the log rotator, old updater, hypervisor driver and HD-Plus driver, in that
        /// order. Each removal catches its own errors, so a missing or stuck service does not stop
        /// the rest.
        /// </summary>
        public void UninstallBrilalixServices()
        {
            Logger.Info("UninstallBrilalixServices Start");

            // Logrotator
            {
                string serviceName = Strings.BstLogRotatorServiceName;
                Logger.Info("Uninstalling {0}", serviceName);
                StopAndUninstallService(serviceName);
            }

            {
                string serviceName = Strings.OldBstUpdaterServiceName;
                Logger.Info("Uninstalling {0}", serviceName);
                StopAndUninstallService(serviceName);
            }

            {
                string serviceName = Strings.BstHypervisorDrvName;
                Logger.Info("Uninstalling {0}", serviceName);
                StopAndUninstallService(serviceName);
            }

            // For HD-Plus
            try
            {
                // Killing the COM server is attempted before the HD-Plus driver is removed; if it
                // throws, the error is logged and removal still goes ahead.
                InstallerUtils.KillComServer();
            }
            catch (Exception e)
            {
                Logger.Error("Got exception when kill com server , ex: {0}", e.ToString());
            }
            {
                string serviceName = Strings.BstHDPlusDrvName;
                Logger.Info("Uninstalling {0}", serviceName);
                StopAndUninstallService(serviceName);
            }
            Logger.Info("UninstallBrilalixServices End");
        }

        /// <summary>
        /// The two driver names are uninstalled as kernel drivers and every other name as a regular
        /// service. For a service that does not exist, StopService throws on reading Status, the
        /// catch logs it, and UninstallService is skipped.
        /// </summary>
        private void StopAndUninstallService(string serviceName)
        {
            Logger.Info("Uninstalling service {0}", serviceName);
            try
            {
                StopService(serviceName);
                bool isKernelDriverService = false;
                if ((serviceName == Strings.BstHDPlusDrvName) || (serviceName == Strings.BstHypervisorDrvName))
                {
                    isKernelDriverService = true;
                }
                UninstallService(serviceName, isKernelDriverService);
            }
            catch (Exception e)
            {
                Logger.Info("Ignoring exception when uninstalling service {0} ex : {1}", serviceName, e.ToString());
            }
        }

        private void StopService(string serviceName)
        {
            Logger.Info("StopService start for service {0}", serviceName);
            // Reading ctrl.Status is outside the inner try, so a missing service throws to the
            // caller. A failure while stopping a running service is only logged, and the caller
            // goes on to uninstall it.
            using (ServiceController ctrl = new ServiceController(serviceName))
            {
                // A service that is stopping is not stopped again. The code only waits for it to
                // finish, for a minute at most: a service stuck in StopPending makes WaitForStatus
                // throw, which reaches the caller as above.
                if (ctrl.Status == ServiceControllerStatus.Stopped || ctrl.Status == ServiceControllerStatus.StopPending)
                {
                    ctrl.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                    Logger.Info("Service {0} already stopped", serviceName);
                    Logger.Info("StopService end");
                    return;
                }
                try
                {
                    Logger.Info("Service is running , stoping the service {0} now", serviceName);
                    ctrl.Stop();
                    ctrl.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                    Logger.Info("Service stopped successfully");
                    Logger.Info("StopService end");
                }
                catch (Exception e)
                {
                    Logger.Error("got exception when stopping service {0} err:{1}", serviceName, e.ToString());
                    Logger.Info("StopService end");
                }
            }
        }

        /// <summary>
        /// Passes the name and the kernel-driver flag to ServiceManager.Uninstall, with the flag
        /// false when omitted.
        /// </summary>
        private void UninstallService(string name, bool isKernelDriverService = false)
        {
            ServiceManager.Uninstall(name, isKernelDriverService);
        }

        /// <summary>
        /// Static, so it can run without InstallerProperties. Returns 0 when neither service has
        /// DeleteFlag set.
        /// </summary>
        public static int CheckForBrilaLixServicesMarkForDeletion()
        {
            Logger.Info("CheckForBrilaLixServicesMarkForDeletion start");
            // The driver is checked first, and either pending deletion gives the same code,
            // ServiceMarkedForDeletion. Installing over a service that is marked for deletion would
            // fail, so callers can stop early.
            if (CheckIfServiceHasBeenMarkedForDeletion(Strings.BstHDPlusDrvName))
            {
                return (int)InstallerCodes.ServiceMarkedForDeletion;
            }
            if (CheckIfServiceHasBeenMarkedForDeletion(Strings.BstLogRotatorServiceName))
            {
                return (int)InstallerCodes.ServiceMarkedForDeletion;
            }
            Logger.Info("CheckForBrilaLixServicesMarkForDeletion end");
            return 0;
        }

        /// <summary>
        /// True only when the service's registry key exists and its DeleteFlag value is 1. A
        /// missing key, a missing value (defaulting to 0), or a value that is not an int (the cast
        /// throws) all give false.
        /// </summary>
        private static bool CheckIfServiceHasBeenMarkedForDeletion(string serviceName)
        {
            try
            {
                Logger.Info("checking for marked for deletion flag in service {0}", serviceName);
                string serviceKey = "system\\CurrentControlSet\\services";
                string serviceKeyPath = Path.Combine(serviceKey, serviceName);
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(serviceKeyPath))
                {
                    if (regKey != null)
                    {
                        int value = (int)regKey.GetValue("DeleteFlag", 0);
                        if (value == 1)
                        {
                            Logger.Info("the  service {0} has been marked for deletion, returning", serviceName);
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Info("Ignore Exception, trying to check DeleteFlag for service which tells if service is marked for deletion, will get exception if service cleanly deleted , ex:{0}", e.ToString());
            }
            return false;
        }
        
    }

    /// <summary>
    /// Maps a BootMenu element in the settings namespace for XmlSerializer, with its mode attribute
    /// exposed as Mode.
    /// </summary>
    [XmlRoot(ElementName = "BootMenu", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class BootMenu
    {
        [XmlAttribute(AttributeName = "mode")]
        public string Mode { get; set; }
    }

    /// <summary>
    /// Maps a Boot element whose Order child elements are read into the Order list, one entry per
    /// element.
    /// </summary>
    [XmlRoot(ElementName = "Boot", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class Boot
    {
        [XmlElement(ElementName = "Order", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public List<Order> Order { get; set; }
    }
}
