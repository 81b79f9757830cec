/*
 * Writes the emulator's initial configuration through the RegistryManager singleton, then adds a
 * per-user autorun entry and a shell handler for the Apk file type. CreateRegistry first sets
 * global values: directories, the version split into four parts, one GUID, OEM feature bits and a
 * small JSON capability record. It then builds a single kernel boot-parameter string and writes
 * it, with disk images, port mappings offset by instance number, and shared folders, into the key
 * of every VM in the list. When an OEM flag is set, RestoreUserInfoRegistry runs partway through
 * and reloads account values from a temp backup file. SetAutorunReg and
 * SetApkHandlerOpenWithRegistry read the install directory from the properties given to the
 * constructor.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Xml.XPath;
using System.Globalization;
using System.Runtime.InteropServices;

using CodeTitans.JSon;

using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.VmInstanceCommon;
using BrilaLix.renviNo.Common.Interop;
using BrilaLix.renviNo.InstallerUtils;


namespace BrilaLix.renviNo.Installer
{
	/// <summary>
	/// Holds the installer properties plus default window sizes, and exposes the registry-writing
	/// steps the installer calls.
	/// </summary>
	class CreateBrilalixRegistry
	{
        /// <summary>
        /// Shell folder ids passed to InstallerUtils.GetFolderPath to find the public Documents and
        /// Pictures folders that are shared with each VM.
        /// </summary>
        const int CSIDL_COMMON_DOCUMENTS = 46;
        const int CSIDL_COMMON_PICTURES = 54;
        /// <summary>
        /// Set once by the constructor and read by SetAutorunReg and SetApkHandlerOpenWithRegistry;
        /// CreateRegistry reads its own parameter of the same name instead.
        /// </summary>
        InstallerProperties installerProperties;

        /// <summary>
        /// Used for both the window and the guest size of every VM, so a new instance starts as a
        /// 540 by 960 portrait screen.
        /// </summary>
        int mDefaultWidth = 540;
        int mDefaultHeight = 960;
        int mDefaultDPI = 240;

        public CreateBrilalixRegistry(InstallerProperties installerProperties)
        {
            this.installerProperties = installerProperties;
        }
		//--------------------------------------------------
		/// <summary>
		/// Creates brilalixrun info guid,installdir,datadir,clientversion,OEM
		/// </summary>
		public bool CreateRegistry(InstallerProperties installerProperties)
		{
            try
            {
                string guid = string.Empty;
                bool isNewGuid = false;
                // The one GUID obtained here is written as both UserGuid and SystemGuid and later
                // appended to the boot line as GUID=; IsNewGuid is kept on the properties for
                // later installer steps.
                UUID.GetGuidAndMakeBackup(out guid, out isNewGuid);
                installerProperties.IsNewGuid = isNewGuid;

                // Combine with "Logs\" leaves a trailing backslash on the log path. If DataDir is
                // a drive root, Directory.GetParent returns null, ToString throws, and the method
                // returns false.
                string logsDir = Path.Combine(installerProperties.DataDir, @"Logs\");
                string dataDir = installerProperties.DataDir;
                string installDir = installerProperties.InstallDir;
                
                string userDefinedDir = Directory.GetParent(dataDir).ToString();
                string[] versionFields = ClientVersion.VERSION.Split('.');

                // A backslash is appended to the install and data directories; the log directory
                // already ends with one from the Combine above.
                RegistryManager.Instance.InstallDir = installDir + "\\";
                RegistryManager.Instance.DataDir = dataDir + "\\";
                RegistryManager.Instance.UserDefinedDir = userDefinedDir;
                RegistryManager.Instance.LogDir = logsDir;
                RegistryManager.Instance.InstallPlatform = "Desktop";
                RegistryManager.Instance.Version = ClientVersion.VERSION;
                RegistryManager.Instance.VersionMajor = int.Parse(versionFields[0]);
                RegistryManager.Instance.VersionMinor = int.Parse(versionFields[1]);
                RegistryManager.Instance.VersionPatch = int.Parse(versionFields[2]);
                RegistryManager.Instance.VersionBuild = int.Parse(versionFields[3]);
                RegistryManager.Instance.UserGuid = guid;
                RegistryManager.Instance.SystemGuid = guid;
                RegistryManager.Instance.IsUpgrade = installerProperties.IsUpgradeScenario;
                RegistryManager.Instance.Host = "https://127.0.0.1";
                RegistryManager.Instance.Host2 = "https://127.0.0.1";
                RegistryManager.Instance.TroubleshooterDuration = 10;
                RegistryManager.Instance.TroubleshooterFrequency = 2;
                // Restoring only sets email, token and premium values, so running it here does not
                // conflict with the stats and OEM values set afterwards.
                if (Oem.Instance.IsRestoreUserInfoFromTemp)
                {
                    RestoreUserInfoRegistry();
                }

                RegistryManager.Instance.SystemInfoStats2 = (int)SystemInfoState.Enabled;
                RegistryManager.Instance.SystemStats = (installerProperties.IsSystemInfoStatsSent) ? 1 : 0;
                RegistryManager.Instance.Oem = Oem.Instance.OEM;
                RegistryManager.Instance.VmList = installerProperties.VmList;

                RegistryManager.Instance.GlLegacyTransportConfig = (int)GlTransportConfig.Windows;
                RegistryManager.Instance.GlPlusTransportConfig = (int)GlTransportConfig.WindowsLocal;

                // IsSendBotsCheckStats returns NotSet, so this value is never enabled at install
                // time.
                int sendBotsCheckStats = IsSendBotsCheckStats();
                RegistryManager.Instance.SendBotsCheckStats = sendBotsCheckStats;

                // set initial engine state 
                RegistryManager.Instance.CurrentEngine = EngineState.Plus.ToString();
                Logger.Info("Setting engine preference to {0}",
                    Oem.Instance.EnginePreference);
                RegistryManager.Instance.EnginePreference = Oem.Instance.EnginePreference;

                RegistryManager.Instance.IsTimelineStatsEnabled = 0;

                // The 64-bit OEM feature mask is stored as two 32-bit halves. The int casts keep
                // the bits, so a half with its top bit set is stored as a negative number.
                ulong windowsFeatures = Oem.Instance.WindowsOEMFeatures;
                uint high = 0, low = 0;
                Features.GetHighLowFeatures(windowsFeatures, out high, out low);
                RegistryManager.Instance.Features = (int)low;
                RegistryManager.Instance.FeaturesHigh = (int)high;
               

                // DeviceCaps holds a JSON object of four string members: enum names come from
                // ToString and legacy_reason is empty.
                JSonWriter jwriter = new JSonWriter();

                jwriter.WriteObjectBegin();
                jwriter.WriteMember("engine_enabled", EngineState.Plus.ToString());
                jwriter.WriteMember("legacy_reason", "");
                jwriter.WriteMember("cpu_hvm", CpuHvmState.Present.ToString());
                jwriter.WriteMember("bios_hvm", BiosHvmState.Enabled.ToString());
                jwriter.WriteObjectEnd();
                RegistryManager.Instance.DeviceCaps = jwriter.ToString();
                // CampaignName is written only when the installer executable name is known;
                // otherwise any earlier value is left in place.
                if (!string.IsNullOrEmpty(installerProperties.InstallerExeName))
                {
                    RegistryManager.Instance.CampaignName = installerProperties.InstallerExeName;
                }
                
                // The base boot line names the root, data, sdcard and prebundled devices as sda1
                // to sdd1. These must match the BlockDevice0 to BlockDevice3 names assigned to
                // each VM in the loop below.
                string bootParameters = "ROOT=/dev/sda1 SRC=/android DATA=/dev/sdb1 SDCARD=/dev/sdc1 PREBUNDLEDAPPSFS=/dev/sdd1 armApps=true HOST=WIN bstandroidport=9999 GlMode=1";
                string armSwitch = "true";
                string version = ClientVersion.VERSION;
                string oemName = Oem.Instance.OEM;
                // lang is the current culture name, such as "en-US", unless that feature flag
                // forces "zh-CN". Because lang is also passed to GetCodesAndCountryInfo, the
                // override changes the country codes as well.
                string lang = System.Globalization.CultureInfo.CurrentCulture.Name;
                if (Features.IsFeatureEnabled(4194304ul))
                    lang = "zh-CN";

                string userType = "";
                string partnerName = "";
                
                // Only the upgrade case sets a user type. partnerName stays empty, so the country
                // lookup never gets a partner.
                if (installerProperties.IsUpgradeScenario)
                {
                    userType = "upgrade";
                }

                string subdivCode, countryCode2lettercode, countryCode3lettercode, caSelector, kParamVal;
                Utils.GetCodesAndCountryInfo(out subdivCode, out countryCode2lettercode,
                                             out countryCode3lettercode, out caSelector,
                                             out kParamVal, lang,
                                             userType, partnerName);
                
                
                string dns2String = Oem.Instance.DNSValue;
                string androidFeatureBits = Oem.Instance.AndroidFeatureBits.ToString();
                // The names do not line up with the variables: country= takes the three-letter
                // code, caCode= takes the subdivision code and pcode= takes the two-letter code.
                // Tokens are appended in a fixed order, separated by single spaces.
                bootParameters = String.Format("{0} armSwitch={1} VERSION={2} OEM={3} LANG={4} country={5} caCode={6} pcode={7} OEMFEATURES={8} DNS2={9} GUID={10}", bootParameters, armSwitch, version, oemName, lang, countryCode3lettercode, subdivCode, countryCode2lettercode, androidFeatureBits, dns2String, guid);
                // caSelector and noChangesDroidG are added only when the lookup returned non-empty
                // text, so a guest with none of them sees no empty key=.
                if (!caSelector.Equals(""))
                {
                    Logger.Info("caSelector value present, appending in bootparams");
                    bootParameters = String.Format("{0} caSelector={1}", bootParameters, caSelector);
                }

                if (!kParamVal.Equals(""))
                {
                    Logger.Info("noDroidG value present, appending in bootparams");
                    bootParameters = String.Format("{0} noChangesDroidG={1}", bootParameters, kParamVal);
                }
                // appsfeatures and the nosmap and nosmep switches are always added, after the
                // optional country tokens.
                bootParameters = String.Format("{0} appsfeatures={1}", bootParameters, Oem.Instance.AppsOEMFeaturesBits.ToString());
                bootParameters = String.Format("{0} nosmap nosmep", bootParameters);

                // UPGRADE= points at sde1, which the loop registers as BlockDevice4 under the same
                // IsPartialUpgrade condition; the two must stay in step.
                if (installerProperties.IsPartialUpgrade)
                {
                    bootParameters = String.Format("{0} UPGRADE=/dev/sde1", bootParameters);
                }

                // DPI= is added only when the OEM sets a custom value; otherwise the boot line
                // carries no DPI token.
                if (!string.IsNullOrEmpty(Oem.Instance.CustomDPI))
                {
                    bootParameters = String.Format("{0} DPI={1}", bootParameters, Oem.Instance.CustomDPI);
                }

                // GlTransport=3 is always present; GLES3 adds a bare token and also sets the
                // matching global registry flag.
                bootParameters = String.Format("{0} GlTransport=3", bootParameters);

                if (installerProperties.GLES3)
                {
                    bootParameters = String.Format("{0} GLES3", bootParameters);
                    RegistryManager.Instance.GLES3 = true;
                }

                // Every VM gets the same bootParameters string. The flag only changes the argument
                // to GetAndroidVMMemory: true for the first name in VmList and false for the rest.
                bool sendBootParams = true; // specify parameters only for first instance
                foreach (string vmName in installerProperties.VmList)
                {
                    // vmPath ends with a backslash so the image names below can be joined by plain
                    // concatenation, giving for example dataDir\Android\Root.vdi.
                    string vmPath = Path.Combine(dataDir, vmName);
                    vmPath += "\\";
                    string initrdPath = Path.Combine(vmPath, "initrd.img");
                    string kernelPath = Path.Combine(vmPath, "kernel.elf");

                    RegistryManager.Instance.mVmKeys[vmName].BootParameters = bootParameters;
                    RegistryManager.Instance.mVmKeys[vmName].Memory = Utils.GetAndroidVMMemory(sendBootParams);
                    RegistryManager.Instance.mVmKeys[vmName].Kernel = kernelPath;
                    RegistryManager.Instance.mVmKeys[vmName].Initrd = initrdPath;
                    RegistryManager.Instance.mVmKeys[vmName].DisableRobustness = (int)Robustness.Disabled;
                    RegistryManager.Instance.mVmKeys[vmName].VirtType = "legacy";

                    RegistryManager.Instance.mVmKeys[vmName].Title = installerProperties.Title;
                    sendBootParams = false; // not specifying parameters after the first instance creation

                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice0Name = "sda1";
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice0Path = vmPath + "Root.vdi" ;
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice1Name = "sdb1";
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice1Path = vmPath + "Data.vdi" ;

                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice2Name = "sdc1";
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice2Path = vmPath + "SDCard.vdi" ;

                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice3Name = "sdd1";
                    RegistryManager.Instance.mVmKeys[vmName].BlockDevice3Path = vmPath + "Prebundled.vdi" ;
                    
                    if (installerProperties.IsPartialUpgrade)
                    {
                        Logger.Info("Making partial upgrade block device 4");
                        // Update.vdi comes from one common Android directory rather than the VM's
                        // own folder, so every VM in a partial upgrade points at the same file.
                        string updatefsvdi = Path.Combine(Strings.GetBstAndroidDir("Android"), "Update.vdi" );
                        RegistryManager.Instance.mVmKeys[vmName].BlockDevice4Name = "sde1";
                        RegistryManager.Instance.mVmKeys[vmName].BlockDevice4Path = updatefsvdi ;
                    }

                    // The instance number is the text after the first underscore: "Android" gives
                    // 0 and "Android_2" gives 2. A non-numeric suffix makes Convert throw, and
                    // CreateRegistry returns false.
                    int instanceNo = 0;
                    if (vmName.Contains("_"))
                        instanceNo = Convert.ToInt32(vmName.Split('_')[1]);

                    // Each base port moves by 10 per instance. For "Android_2" the ports are 10019
                    // android, 5575 adb, 6686, 7797, udp 12020, sensor 3886 and GL 3921, while
                    // instance 0 keeps the plain bases.
                    int androidPort = 9999 + instanceNo * 10;
                    int adbPort = 5555 + instanceNo * 10;
                    int tcp6666Port = 6666 + instanceNo * 10;
                    int tcp7777Port = 7777 + instanceNo * 10;
                    int udpPort = 12000 + instanceNo * 10;

                    int hostSensorPort = 3866 + instanceNo * 10;
                    int hostGlPort = 3901 + instanceNo * 10;

                    Logger.Info("the android Port is {0} adbPort is {1} tcp6666 port is {2} tcp7777 port is {3} udpPort is {4} hostSensorPort is {5} hostGlPort is {6}",
                                androidPort, adbPort, tcp6666Port, tcp7777Port, udpPort, hostSensorPort, hostGlPort);
                    
                    
                    // Only the GL render mode and GL mode come from installer properties; the
                    // settings after them are fixed defaults for every VM.
                    RegistryManager.Instance.mVmKeys[vmName].GlRenderMode = installerProperties.GlRenderMode;
                    RegistryManager.Instance.mVmKeys[vmName].GlMode = installerProperties.GlMode;
                    RegistryManager.Instance.mVmKeys[vmName].Camera = 1;

                    RegistryManager.Instance.mVmKeys[vmName].ConfigSynced = 0;
                    RegistryManager.Instance.mVmKeys[vmName].HScroll = 1;
                    RegistryManager.Instance.mVmKeys[vmName].GpsMode = 1;
                    RegistryManager.Instance.mVmKeys[vmName].FileSystem = 1;
                    RegistryManager.Instance.mVmKeys[vmName].StopZygoteOnClose = 0;
                    RegistryManager.Instance.mVmKeys[vmName].FenceSyncType = 1;
                    RegistryManager.Instance.mVmKeys[vmName].FrontendNoClose = 0;
                    RegistryManager.Instance.mVmKeys[vmName].GpsSource = 0;
                    RegistryManager.Instance.mVmKeys[vmName].GpsLatitude = "";
                    RegistryManager.Instance.mVmKeys[vmName].GpsLongitude = "";
                    RegistryManager.Instance.mVmKeys[vmName].GlPort = hostGlPort;
                    RegistryManager.Instance.mVmKeys[vmName].HostSensorPort = hostSensorPort;
                    RegistryManager.Instance.mVmKeys[vmName].SoftControlBarHeightLandscape = 0;
                    RegistryManager.Instance.mVmKeys[vmName].SoftControlBarHeightPortrait = 0;
                    RegistryManager.Instance.mVmKeys[vmName].GrabKeyboard = 0;
                    RegistryManager.Instance.mVmKeys[vmName].DisableDWM = 0;
                    RegistryManager.Instance.mVmKeys[vmName].DisablePcIme = 0;
                    RegistryManager.Instance.mVmKeys[vmName].EnableBSTVC = 0;
                    RegistryManager.Instance.mVmKeys[vmName].GlHotAttach = 0;
                    RegistryManager.Instance.mVmKeys[vmName].ForceVMLegacyMode = 1;
                    RegistryManager.Instance.mVmKeys[vmName].FrontendServerPort = installerProperties.FrontendPort;
                    RegistryManager.Instance.mVmKeys[vmName].AgentServerPort = installerProperties.AgentPort;
                    RegistryManager.Instance.mVmKeys[vmName].BstAndroidPort = androidPort;
                    // These trim settings are the same for every instance, whatever memory
                    // GetAndroidVMMemory chose.
                    RegistryManager.Instance.mVmKeys[vmName].TriggerMemoryTrimThreshold = 700;// mb
                    RegistryManager.Instance.mVmKeys[vmName].TriggerMemoryTrimTimerInterval = 60000;// 60 seconds

                    int screenHeight, screenWidth, resolutionScrWidth, resolutionScrHeight;
                    screenWidth = screenHeight = resolutionScrWidth = resolutionScrHeight = 0;
                    InstallerUtils.InstallerUtils.GetScreenResolution(out screenWidth, out screenHeight, out resolutionScrWidth, out resolutionScrHeight);
                    // Window and guest sizes both come from the default fields; user config stays
                    // disabled with zero sizes, so those defaults apply.
                    RegistryManager.Instance.mVmKeys[vmName].Depth = 16;
                    RegistryManager.Instance.mVmKeys[vmName].HideBootProgress = 1;
                    RegistryManager.Instance.mVmKeys[vmName].WindowWidth = mDefaultWidth;
                    RegistryManager.Instance.mVmKeys[vmName].WindowHeight = mDefaultHeight;
                    RegistryManager.Instance.mVmKeys[vmName].GuestWidth = mDefaultWidth;
                    RegistryManager.Instance.mVmKeys[vmName].GuestHeight = mDefaultHeight;

                    RegistryManager.Instance.mVmKeys[vmName].UserConfigEnable = 0;
                    RegistryManager.Instance.mVmKeys[vmName].UserConfigHeight = 0;
                    RegistryManager.Instance.mVmKeys[vmName].UserConfigWidth = 0;
                    RegistryManager.Instance.mVmKeys[vmName].WindowConfigId = 3;
                    
                    // Each rule is the fixed number followed by this instance's port. They repeat
                    // the NetworkRedirect values set just below, so a port change must be made in
                    // both places.
                    RegistryManager.Instance.mVmKeys[vmName].NetworkInboundRules = new string[] {"tcp:5555:" + adbPort.ToString(),
                                                                                                "tcp:6666:" + tcp6666Port.ToString(),
                                                                                                "tcp:7777:" + tcp7777Port.ToString(),
                                                                                                "tcp:9999:" + androidPort.ToString(),
                                                                                                "udp:12000:" + udpPort.ToString()
                                                                                               };

                    RegistryManager.Instance.mVmKeys[vmName].NetworkRedirectTcp5555 = adbPort;
                    RegistryManager.Instance.mVmKeys[vmName].NetworkRedirectTcp6666 = tcp6666Port;
                    RegistryManager.Instance.mVmKeys[vmName].NetworkRedirectTcp7777 = tcp7777Port;
                    RegistryManager.Instance.mVmKeys[vmName].NetworkRedirectTcp9999 = androidPort;
                    RegistryManager.Instance.mVmKeys[vmName].NetworkRedirectUdp12000 = udpPort;

                    // Each VM gets its own folder under UserData\SharedFolder; CreateDirectory
                    // also creates the missing parent folders.
                    string vmSharedDir = Path.Combine(dataDir, @"UserData\SharedFolder\" + vmName);
                    if (!Directory.Exists(vmSharedDir))
                    {
                        Directory.CreateDirectory(vmSharedDir);
                    }

                    // Six shared folders are numbered 0 to 5 and all are writable; folders 1 to 4
                    // point at the current user's and the public Pictures and Documents folders,
                    // so every VM sees the same ones.
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder0Name = "BstSharedFolder";
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder0Path = vmSharedDir;
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder0Writable = 1;

                    string picturesMyFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures);
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder1Name = "Pictures";
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder1Path = picturesMyFolder;
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder1Writable = 1;

                    // The public Pictures folder comes from the shell folder id because
                    // Environment.SpecialFolder is not used for it here.
                    string picturesPublicFolder = InstallerUtils.InstallerUtils.GetFolderPath(CSIDL_COMMON_PICTURES);
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder2Name = "PublicPictures";
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder2Path = picturesPublicFolder;
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder2Writable = 1;

                    string documentsMyFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder3Name = "Documents";
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder3Path = documentsMyFolder;
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder3Writable = 1;

                    string documentsPublicFolder = InstallerUtils.InstallerUtils.GetFolderPath(CSIDL_COMMON_DOCUMENTS);
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder4Name = "PublicDocuments";
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder4Path = documentsPublicFolder;
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder4Writable = 1;

                    // The per-VM InputMapper folder is created like the shared folder and exposed
                    // as folder 5.
                    string inputMapperDir = Path.Combine(dataDir, @"UserData\InputMapper\" + vmName);
                    if (!Directory.Exists(inputMapperDir))
                    {
                        Directory.CreateDirectory(inputMapperDir);
                    }

                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder5Name = "InputMapper";
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder5Path = inputMapperDir;
                    RegistryManager.Instance.mVmKeys[vmName].SharedFolder5Writable = 1;

                }

                // Rotation keeps 5 old files, rotates at 8192 KB and checks every hour. Each rule
                // is "file|rotated name with %NUM%|EVENT:event names", and a comma separates
                // several events in one rule.
                RegistryManager.Instance.LogRotatorBacklogCount = 5;
                RegistryManager.Instance.LogRotatorMaxSize = 8192; //In KBytes
                RegistryManager.Instance.LogRotatorRules = new string[]{
                                "Core.log|Core-%NUM%.log|EVENT:Global\\"+ Strings.EMULATOR_NAME + "_Core_Service_LogRotate_Event",
                                Strings.EMULATOR_NAME+".log|"+ Strings.EMULATOR_NAME + "-%NUM%.log|EVENT:Global\\"+ Strings.EMULATOR_NAME + "_LogRotate_Frontend,Global\\"+ Strings.EMULATOR_NAME + "_LogRotate_Agent",
                                Strings.EMULATOR_NAME+".log|"+ Strings.EMULATOR_NAME + "-%NUM%.log|EVENT:Global\\"+ Strings.EMULATOR_NAME + "_LogRotate_Updater" };
                RegistryManager.Instance.LogRotatorInterval = 1; //Hours

                if (Features.IsFeatureEnabled(536870912ul))
                {
                    RegistryManager.Instance.UpdaterManifestUrl = "http://127.0.0.1";
                }
                else
                {
                    RegistryManager.Instance.UpdaterManifestUrl = "http://127.0.0.1";
                }

                // Runs last, after every global and per-VM value has been assigned.
                RegistryManager.Instance.SetAccessPermissions(false);
            }
            catch (Exception err)
            {
                // Any exception from the steps above ends up here, including parse errors, a
                // missing parent directory or folder creation. Values assigned before the failure
                // are not undone.
                Logger.Error("Got error in creating registry err:{0}", err.ToString());
                return false;
            }
            
            return true;
		}

        /// <summary>
        /// Returns NotSet whatever the install scenario.
        /// </summary>
        private int IsSendBotsCheckStats()
        {
            return (int)SendBotsCheckStats.NotSet;
        }

        //------------------------------------------ 
        /// <summary>
        /// This method will create the autorun entry in the windows registry
        /// </summary>
        public void SetAutorunReg()
        {
            Logger.Info("SetAutorunReg called");
            try
            {
                // The per-user Run key starts the agent when the installing user logs on. Setting
                // a value of the same name again replaces it, so a reinstall does not add a
                // duplicate entry.
                string subkey = @"Software\Microsoft\Windows\CurrentVersion\Run";
                string appName = Path.Combine(installerProperties.InstallDir, Strings.EMULATOR_NAME + "HD-Agent.exe");
                RegistryKey regKey ;
                regKey = Registry.CurrentUser.CreateSubKey(subkey) ;
               regKey.SetValue(Strings.EMULATOR_NAME + " Agent", appName);
               regKey.Close();
            }
            catch (Exception ee)
            {
                // Errors are only logged; the method returns normally, so the caller cannot tell
                // whether the autorun entry was written.
                Logger.Info(ee.ToString());
                //Do nothing;
            }
            Logger.Info("SetAutorunReg end.");
        }
        //------------------------------------------ 

        //------------------------------------------ 
        public void SetApkHandlerOpenWithRegistry()
        {
            Logger.Info("SetApkHanderOpenWithRegistry start");
            // Builds the handler under HKEY_CLASSES_ROOT, one subkey at a time, each opened or
            // created by CreateSubKey. There is no try here, so a failed write propagates to the
            // caller.
            string subkey = Strings.EMULATOR_NAME + ".Apk";
            using (RegistryKey regKey = Registry.ClassesRoot.CreateSubKey(subkey))
            {
                regKey.SetValue("", "norrivex Apk");
            }

            string defaulticon = subkey + "\\DefaultIcon";
            using (RegistryKey regKeyDefaultIcon = Registry.ClassesRoot.CreateSubKey(defaulticon))
            {
                regKeyDefaultIcon.SetValue("", Path.Combine(installerProperties.InstallDir, "ProductLogo.ico"));
            }

            string shell = subkey + "\\Shell";
            using (RegistryKey regKeyShell = Registry.ClassesRoot.CreateSubKey(shell))
            {
                // The empty-named value of Shell makes "open" the default verb for this type.
                regKeyShell.SetValue("", "open");
            }

            string shellopen = subkey + "\\Shell\\open";
            using (RegistryKey regKeyShellOpen = Registry.ClassesRoot.CreateSubKey(shellopen))
            {
                // The default value of the verb key is the text shown for it in the context menu.
                regKeyShellOpen.SetValue("", "用51mnq模拟器安装Apk");
            }

            string shellopencommand = subkey + "\\Shell\\open\\command";
            using (RegistryKey regKeyShellOpenCommand = Registry.ClassesRoot.CreateSubKey(shellopencommand))
            {
                string appfilepath = Path.Combine(installerProperties.InstallDir, Strings.EMULATOR_NAME + "HD-ApkHandler.exe");
                // "%1" is quoted so a file path with spaces reaches the ApkHandler executable as
                // one argument.
                string parameters = string.Format("{0} \"%1\"", appfilepath);
                regKeyShellOpenCommand.SetValue("", parameters);
            }
            
          
            Logger.Info("SetApkHanderOpenWithRegistry end");
        }

        /// <summary>
        /// Reads "Key Value" lines from a backup file in the temp directory and copies the known
        /// keys into the registry. Unknown keys are ignored and a missing file is only logged.
        /// </summary>
        private void RestoreUserInfoRegistry()
        {
            string tempDir = System.IO.Path.GetTempPath();
            string backupFile = System.IO.Path.Combine(tempDir, Strings.UserInfoBackupFileName);
            if (System.IO.File.Exists(backupFile))
            {
                Logger.Info("the user info temp file exists : " + backupFile);
                // ReadAllLines is outside the try, so a read error reaches CreateRegistry's catch
                // and makes it return false.
                string[] lines = System.IO.File.ReadAllLines(backupFile);
                try
                {
                    foreach (string line in lines)
                    {
                        // The value is only the second space-separated field, and text after
                        // another space is dropped. A line with no space throws, so the keys read
                        // before it stay set and the file is not deleted.
                        string[] pairs = line.Split(' ');
                        string key = pairs[0];
                        string value = pairs[1];
                        switch (key)
                        {
                            case "RegisteredEmail":
                                RegistryManager.Instance.RegisteredEmail = value;
                                Logger.Info("email : " + value);
                                break;
                            case "Token":
                                RegistryManager.Instance.Token = value;
                                Logger.Info("token restored");
                                break;
                            case "IsPremium":
                                // Convert.ToBoolean accepts "True" or "false" in any case; other
                                // text throws and stops the rest of the restore.
                                RegistryManager.Instance.IsPremium = Convert.ToBoolean(value);
                                Logger.Info("ispremium : " + value);
                                break;
                        }

                    }
                    // The backup is deleted only after every line was handled without an
                    // exception, so a failed restore leaves the file in place.
                    System.IO.File.Delete(backupFile);
                }
                catch (Exception ex)
                {
                    Logger.Info(string.Format("Error Occured, Err: {0}", ex.ToString()));
                }
            }
            else
            {
                Logger.Info("the user info file does not exist : " + backupFile);
            }

        }

	}   	
}
