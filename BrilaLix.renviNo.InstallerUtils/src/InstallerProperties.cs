/*
 * Holds the installer's settings and run state as a mutable bag of properties, nearly all of them
 * plain get/set pairs over private fields with no checks. A few fields start from non-default
 * values: VmList begins as a one-element array holding "Android", IsLaunchAppPlayerOnInstallation
 * and AppComm begin as true, and both cloud host strings carry built-in defaults. TimeZone and
 * Locale have no backing field or setter and are read from the system and the calling thread on
 * each access. In the diagnostics collector, only LogFilePath is read, as the source of the
 * installer log copy.
 */
using System;

namespace BrilaLix.renviNo.InstallerUtils
{
    public class InstallerProperties
    {
        public string Title { get; set; }

        /// <summary>
        /// InstallDir and DataDir are separate from the registry InstallDir and DataDir values that
        /// CollectGuestAndHostInfo reads, and setting them does not change what that method lists.
        /// </summary>
        private string installDir;

        /// <summary>
        /// The default list holds a single VM, "Android", matching the fallback the diagnostics
        /// collector uses when the registry has no VmList.
        /// </summary>
        private string[] vmList = new string[] { "Android" };
        public string[] VmList
        {
            get
            {
                return vmList;
            }
            // The setter stores the given array reference as is, so later changes to the caller's
            // array show through, and null is accepted.
            set
            {
                vmList = value;
            }
        }


        public string InstallDir
        {
            get { return installDir; }
            set
            {
                installDir = value;
            }
        }


        private bool sdCardFileRestoreSuccess;

        public bool SdCardFileRestoreSuccess
        {
            get { return sdCardFileRestoreSuccess; }
            set { sdCardFileRestoreSuccess = value; }
        }

        private bool isPrevInstallationRegistryPermissionWithFullAccess;
        public bool IsPrevInstallationRegistryPermissionWithFullAccess
        {
            get { return isPrevInstallationRegistryPermissionWithFullAccess; }
            set { isPrevInstallationRegistryPermissionWithFullAccess = value; }
        }

        private bool dataFileRestoreSuccess;
        public bool DataFileRestoreSuccess
        {
            get { return dataFileRestoreSuccess; }
            set { dataFileRestoreSuccess = value; }
        }

        private long androidDataSize;
        public long AndroidDataSize
        {
            get { return androidDataSize; }
            set { androidDataSize = value; }
        }

        /// <summary>
        /// The count starts at 0 and is stored without any range check.
        /// </summary>
        private int preInstallCheckResults = 0;

        public int PreInstallCheckResults
        {
            get { return preInstallCheckResults; }
            set { preInstallCheckResults = value; }
        }



        private string dataDir;

        public string DataDir
        {
            get
            {
                return dataDir;
            }
            set
            {
                dataDir = value;
            }
        }


        private bool isUpgradeScenario;

        public bool IsUpgradeScenario
        {
            get { return isUpgradeScenario; }
            set { isUpgradeScenario = value; }
        }

        private bool isPartialUpgrade;

        public bool IsPartialUpgrade
        {
            get
            {
                return isPartialUpgrade;
            }
            set
            {
                isPartialUpgrade = value;
            }
        }

        private bool isNewGuid;

        public bool IsNewGuid
        {
            get { return isNewGuid; }
            set
            {
                isNewGuid = value;
            }
        }

        private bool isNewData;

        public bool IsNewData
        {
            get { return isNewData; }
            set { isNewData = value; }
        }

        private bool isRecoverMode;

        public bool IsRecoverMode
        {
            get { return isRecoverMode; }
            set { isRecoverMode = value; }
        }

        /// <summary>
        /// Starts as true, so a caller must set it to false explicitly to change it.
        /// </summary>
        private bool isLaunchAppPlayerOnInstallation = true;

        public bool IsLaunchAppPlayerOnInstallation
        {
            get { return isLaunchAppPlayerOnInstallation; }
            set { isLaunchAppPlayerOnInstallation = value; }
        }

        /// <summary>
        /// CollectGuestAndHostInfo copies the file at this path into the diagnostics folder. A null
        /// or missing path makes that copy fail, which is only logged.
        /// </summary>
        private string logFilePath;

        public string LogFilePath
        {
            get { return logFilePath; }
            set { logFilePath = value; }
        }


        private string installerExeName;

        public string InstallerExeName
        {
            get { return installerExeName; }
            set { installerExeName = value; }
        }

        private string backupInstallDir;

        public string BackupInstallDir
        {
            get
            {
                return backupInstallDir;
            }
            set
            {
                backupInstallDir = value;
            }
        }

        private string backupDataDir;

        public string BackupDataDir
        {
            get
            {
                return backupDataDir;
            }
            set
            {
                backupDataDir = value;
            }
        }

        private bool isSystemInfoStatsSent;

        public bool IsSystemInfoStatsSent
        {
            get
            {
                return isSystemInfoStatsSent;
            }
            set
            {
                isSystemInfoStatsSent = value;
            }
        }

        private bool generateID;

        public bool GenerateID
        {
            get
            {
                return generateID;
            }
            set
            {
                generateID = value;
            }
        }

        private int glMode;
        public int GlMode
        {
            get { return glMode; }
            set { glMode = value; }
        }

        private int glRenderMode;
        public int GlRenderMode
        {
            get { return glRenderMode; }
            set { glRenderMode = value; }
        }

        private string glVendor;
        public string GlVendor
        {
            get
            {
                return glVendor;
            }
            set
            {
                glVendor = value;
            }
        }

        private string glRenderer;
        public string GlRenderer
        {
            get
            {
                return glRenderer;
            }
            set
            {
                glRenderer = value;
            }
        }

        private string glVersion;
        public string GlVersion
        {
            get
            {
                return glVersion;
            }
            set
            {
                glVersion = value;
            }
        }

        private string upgradeVer;
        public string UpgradeVer
        {
            get
            {
                return upgradeVer;
            }
            set
            {
                upgradeVer = value;
            }
        }

        /// <summary>
        /// Like IsLaunchAppPlayerOnInstallation, this flag starts as true rather than the bool
        /// default.
        /// </summary>
        private bool appComm = true;

        public bool AppComm
        {
            get { return appComm; }
            set { appComm = value; }
        }

        /// <summary>
        /// The value is read live and is the daylight-saving name of the machine's current time
        /// zone, not its standard name. There is no setter.
        /// </summary>
        public string TimeZone
        {
            get { return System.TimeZone.CurrentTimeZone.DaylightName; }
        }

        public string Locale
        {
            // The value comes from the culture of the thread reading it, so two threads with
            // different cultures can get different results, such as "en-US".
            get { return System.Threading.Thread.CurrentThread.CurrentCulture.Name; }
        }

        private bool isDummyRollBackScenario;

        public bool IsDummyRollBackScenario
        {
            get { return isDummyRollBackScenario; }
            set { isDummyRollBackScenario = value; }
        }

        private bool mIsStartedByClient;

        public bool IsStartedByClient
        {
            get { return mIsStartedByClient; }
            set { mIsStartedByClient = value; }
        }

        private bool mIsUpgradeFromNonUnifiedBuild;

        public bool IsUpgradeFromNonUnifiedBuild
        {
            get
            {
                return mIsUpgradeFromNonUnifiedBuild;
            }
            set
            {
                mIsUpgradeFromNonUnifiedBuild = value;
            }
        }

        /// <summary>
        /// Both ports are auto-properties that start at 0 until set.
        /// </summary>
        public int FrontendPort { get; set; }
        public int AgentPort { get; set; }
        
        /// <summary>
        /// The explicit false initializer matches the bool default.
        /// </summary>
        private bool mDoesHDPlusSvcExist = false;

        public bool DoesHDPlusSvcExist
        {
            get
            {
                return mDoesHDPlusSvcExist;
            }
            set
            {
                mDoesHDPlusSvcExist = value;
            }
        }


        /// <summary>
        /// The first cloud host has a built-in default, and the setter replaces it without
        /// validation.
        /// </summary>
        private string mCloudHost = "https://cloud-service.example";
        public string CloudHost 
        {
            get
            {
                return mCloudHost;
            }
            set
            {
                mCloudHost = value;
            }
        }

        /// <summary>
        /// The second host likewise has its own built-in default and is set independently of
        /// CloudHost.
        /// </summary>
        private string mCloudHost2 = "https://203.0.113.10";
        public string CloudHost2
        {
            get
            {
                return mCloudHost2;
            }
            set
            {
                mCloudHost2 = value;
            }
        }

        /// <summary>
        /// Starts as false and, like the other flags, is stored without side effects.
        /// </summary>
        private bool mGLES3 = false;
        public bool GLES3
        {
            get
            {
                return mGLES3;
            }
            set
            {
                mGLES3 = value;
            }
        }
    }
    
}
