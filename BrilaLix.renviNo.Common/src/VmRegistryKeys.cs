/*
 * Exposes the settings of one VM instance as typed properties that all read and write through the
 * Get and Set of RegistryValues, passing the key path given to the constructor. The installer's
 * CreateRegistry reaches an instance through RegistryManager.Instance.mVmKeys[vmName] and sets
 * most of these properties in one pass per VM, so the values it writes are each instance's
 * starting configuration. Integer properties give Get 0 as their second argument, and string and
 * string-array properties give it null. Several groups only make sense together: block device
 * pairs, shared folder triples, and the port values that must agree with NetworkInboundRules.
 */
using BrilaLix.renviNo.Common;

namespace BrilaLix.renviNo.VmInstanceCommon
{
    /// <summary>
    /// The values of one VM instance, under Guests\&lt;vm&gt; of the base key.
    /// </summary>
    public class VmRegistryKeys : RegistryValues
    {
        /// <summary>
        /// Every accessor passes this path and nothing else to Get and Set. It is assigned only in
        /// the constructor, so one object serves one VM instance.
        /// </summary>
        private string mKeyPath;

        /// <summary>
        /// The path is stored as given, without any check here. Nothing is read or written until a
        /// property is used.
        /// </summary>
        public VmRegistryKeys(string keyPath)
        {
            mKeyPath = keyPath;
        }

        /// <summary>
        /// CreateRegistry builds one space-separated token string before its loop and writes the
        /// same string to every instance. Tokens such as ROOT=/dev/sda1 and UPGRADE=/dev/sde1 name
        /// devices that the BlockDevice properties below define.
        /// </summary>
        public string BootParameters
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        /// <summary>
        /// Set per instance from Utils.GetAndroidVMMemory. CreateRegistry passes true only for the
        /// first VM in its list and false for every later one.
        /// </summary>
        public int Memory
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        /// <summary>
        /// The installer points Kernel and Initrd at kernel.elf and initrd.img inside the VM's own
        /// folder under the data directory.
        /// </summary>
        public string Kernel
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public string Initrd
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public int DisableRobustness
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public string VirtType
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public string Title
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        /// <summary>
        /// Name and Path properties pair up by index. The installer maps sda1 to Root.vdi, sdb1 to
        /// Data.vdi, sdc1 to SDCard.vdi and sdd1 to Prebundled.vdi in the VM folder. These match
        /// ROOT, DATA, SDCARD and PREBUNDLEDAPPSFS in BootParameters, so renaming a device means
        /// changing both places.
        /// </summary>
        public string BlockDevice0Name
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public string BlockDevice0Path
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public string BlockDevice1Name
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public string BlockDevice1Path
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public string BlockDevice2Name
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public string BlockDevice2Path
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public string BlockDevice3Name
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public string BlockDevice3Path
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        /// <summary>
        /// Written only in a partial upgrade, as sde1 pointing at a single Update.vdi shared by all
        /// instances. Otherwise the installer leaves this pair alone.
        /// </summary>
        public string BlockDevice4Name
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public string BlockDevice4Path
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public int GlRenderMode
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int GlMode
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int Camera
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int ConfigSynced
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int HScroll
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int GpsMode
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int FileSystem
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int StopZygoteOnClose
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int FenceSyncType
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int FrontendNoClose
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int GpsSource
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        /// <summary>
        /// Coordinates are kept as text. The installer writes empty strings here and sets GpsSource
        /// to 0.
        /// </summary>
        public string GpsLatitude
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public string GpsLongitude
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        /// <summary>
        /// The installer gives each instance 3901 plus ten times its instance number, for example
        /// 3911 for Android_1. HostSensorPort follows the same rule starting from 3866, giving 3876
        /// for Android_1.
        /// </summary>
        public int GlPort
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int HostSensorPort
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int SoftControlBarHeightLandscape
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int SoftControlBarHeightPortrait
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int GrabKeyboard
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int DisableDWM
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int DisablePcIme
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int EnableBSTVC
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int GlHotAttach
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        /// <summary>
        /// The installer writes 1 here for every instance and also writes "legacy" to VirtType.
        /// </summary>
        public int ForceVMLegacyMode
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        /// <summary>
        /// Unlike the per-instance ports, FrontendServerPort and AgentServerPort get the same
        /// installer value for every instance.
        /// </summary>
        public int FrontendServerPort
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int AgentServerPort
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        /// <summary>
        /// Set to 9999 plus ten times the instance number, for example 10009 for Android_1. It must
        /// equal the host side of the tcp:9999 inbound rule and NetworkRedirectTcp9999.
        /// </summary>
        public int BstAndroidPort
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        /// <summary>
        /// The installer writes 700, noted as megabytes. It writes 60000, noted as 60 seconds, to
        /// the interval below.
        /// </summary>
        public int TriggerMemoryTrimThreshold
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int TriggerMemoryTrimTimerInterval
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int Depth
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int HideBootProgress
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        /// <summary>
        /// Window and guest sizes start equal, at 540 wide and 960 high, taken from the installer's
        /// defaults.
        /// </summary>
        public int WindowWidth
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int WindowHeight
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int GuestWidth
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int GuestHeight
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        /// <summary>
        /// The installer writes 0 to all three UserConfig values and writes 3 to WindowConfigId.
        /// </summary>
        public int UserConfigEnable
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int UserConfigHeight
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int UserConfigWidth
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int WindowConfigId
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        /// <summary>
        /// Each entry has the form protocol:guestPort:hostPort, and the installer writes five of
        /// them. The five NetworkRedirect values below repeat the host ports, so a port change must
        /// update both. For Android_1 the first entry is tcp:5555:5565, and NetworkRedirectTcp5555
        /// holds 5565.
        /// </summary>
        public string[] NetworkInboundRules
        {
            get { return Get<string[]>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        /// <summary>
        /// The number in each name is the fixed guest port, and the value is the host port. Here
        /// that is 5555 plus ten times the instance number.
        /// </summary>
        public int NetworkRedirectTcp5555
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int NetworkRedirectTcp6666
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int NetworkRedirectTcp7777
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int NetworkRedirectTcp9999
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public int NetworkRedirectUdp12000
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        /// <summary>
        /// Shared folders come as Name, Path and Writable triples in slots 0 to 5, and the
        /// installer fills all six. Slot 0 is the VM's own folder under UserData\SharedFolder.
        /// Slots 1 to 4 are the user and public Pictures and Documents folders. Slot 5 is the VM's
        /// folder under UserData\InputMapper.
        /// </summary>
        public string SharedFolder0Name
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public string SharedFolder0Path
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        /// <summary>
        /// An integer used as a flag. The installer writes 1 to every slot.
        /// </summary>
        public int SharedFolder0Writable
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public string SharedFolder1Name
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public string SharedFolder1Path
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public int SharedFolder1Writable
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public string SharedFolder2Name
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public string SharedFolder2Path
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public int SharedFolder2Writable
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public string SharedFolder3Name
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public string SharedFolder3Path
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public int SharedFolder3Writable
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public string SharedFolder4Name
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public string SharedFolder4Path
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public int SharedFolder4Writable
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        public string SharedFolder5Name
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public string SharedFolder5Path
        {
            get { return Get<string>(mKeyPath, null); }
            set { Set(mKeyPath, value); }
        }

        public int SharedFolder5Writable
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }

        /// <summary>
        /// CreateRegistry does not write this value. Reading it passes 0 to Get as the default.
        /// </summary>
        public int UpdatedVersion
        {
            get { return Get(mKeyPath, 0); }
            set { Set(mKeyPath, value); }
        }
    }
}
