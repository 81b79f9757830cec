/*
 * Runs an installation without showing a window: the constructor starts a BackgroundWorker, and
 * its DoWork handler moves through pre-install checks, a check that services are not marked for
 * deletion, a backup (upgrades only), deployment and, when needed, a rollback. Each stage returns
 * an integer code, and a later stage runs only while that code is Success. The code is kept in the
 * shared result field. The completion handler then ends the process with Environment.Exit, using
 * that code, or -23 if DoWork threw. RollBack holds the two undo paths, and the three XML classes
 * map registry elements for XmlSerializer.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Microsoft.Win32;

using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.InstallerUtils;

namespace BrilaLix.renviNo.Installer
{
    /// <summary>
    /// Nothing in the constructor displays the form. The process ends from the worker's completion
    /// handler, from ExitInstaller, from LaunchBrilaLix or from SleepAndExit, and each of these
    /// calls Environment.Exit.
    /// </summary>
    public class InstallerUi : Form
    {
        /// <summary>
        /// OR'd into result when a rollback fails, so the exit code carries the failing stage's
        /// code in the low bits plus this flag; a code of 5 with a failed rollback exits as
        /// 0x00010005.
        /// </summary>
        private const int MARK_ROLLBACK_FAILURE = 0x00010000;
        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;
        /// <summary>
        /// The class-style bit that DisableCloseButton sets; EnableCloseButton clears it by writing
        /// back the style from CreateParams, which doesn't include it.
        /// </summary>
        private const int CP_NOCLOSE_BUTTON = 0x200;
        private const int campaignNameLength = 32;

        public static int sDpi = 96;
        public static float sScaleMultiplier = 1f;
        /// <summary>
        /// Both HideInstallerForm and SleepAndExit close this mutex and then set it to null, so
        /// whichever runs second skips the Close.
        /// </summary>
        public static Mutex sInstallerLock;
        public static string sProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public static string sSetupDir = Path.Combine(sProgramData, "BrilaLixSetup");
        public static string sImageDir = Path.Combine(sSetupDir, "Images");
        public static string sSetupFilePath;
        public static object sSingleAction = new object();
        private static FontFamily sFontName;
        /// <summary>
        /// ExitInstaller uses this to choose between starting the installed program with exit code
        /// 0 and exiting with result.
        /// </summary>
        private static bool sChkLaunchBrilalix = true;
        /// <summary>
        /// The static exit helpers hide and disable this form only when it is non-null.
        /// </summary>
        public static InstallerUi sThisForm = null;

        public delegate void MessageAction();
        /// <summary>
        /// Set by the DoWork handler on the worker thread and read later by the completion handler
        /// and ExitInstaller; it holds an InstallerCodes value, possibly OR'd with
        /// MARK_ROLLBACK_FAILURE, and becomes the process exit code.
        /// </summary>
        private int result;
        /// <summary>
        /// Used as the key into RegistryManager's VM keys and passed to every failure report.
        /// </summary>
        private string vmName = "Android";
        private InstallerProperties installerProperties;
        private string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private BackgroundWorker bwInstallProduct;

        /// <summary>
        /// The worker must be created and wired by InitializeBackgroundWorker before
        /// RunWorkerAsync; the installation starts as soon as the form is constructed.
        /// </summary>
        public InstallerUi(InstallerProperties installerProperties)
        {
            Logger.Info("oem name : " + Oem.Instance.OEM);
            this.installerProperties = installerProperties;
            InitializeBackgroundWorker();
            Logger.Info("Not showing UI, starting installation");
            bwInstallProduct.RunWorkerAsync();
        }

        #region windows_native_methods
        [DllImportAttribute("user32.dll", EntryPoint = "LoadCursorFromFile")]
        extern static IntPtr LoadCursorFromFile(String fileName);

        /// <summary>
        /// Wraps the native cursor handle from LoadCursorFromFile in a managed Cursor.
        /// </summary>
        public static Cursor ActuallyLoadCursor(String path)
        {
            return new Cursor(LoadCursorFromFile(path));
        }

        [DllImport("user32.dll")]
        static extern int GetSystemMetrics(int which);

        [DllImport("gdi32.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = true)]
        public static extern int GetDeviceCaps(IntPtr hDC, int nIndex);

        public enum DeviceCap
        {
            LOGPIXELSX = 88,
            LOGPIXELSY = 90,
            VERTRES = 10,
            DESKTOPVERTRES = 117
        }

#region animate_window
        private const Int32 AW_HOR_POSITIVE = 0x00000001;
        private const Int32 AW_HOR_NEGATIVE = 0x00000002;
        private const Int32 AW_VER_POSITIVE = 0x00000004;
        private const Int32 AW_CENTER = 0x00000010;
        private const Int32 AW_HIDE = 0x00010000;
        private const Int32 AW_ACTIVATE = 0x00020000;
        private const Int32 AW_SLIDE = 0x00040000;
        private const Int32 AW_BLEND = 0x00080000;

        [DllImport("user32")]
        public static extern bool AnimateWindow(IntPtr hwnd, int dwTime, Int32 dwFlags);
#endregion // animate_window

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImportAttribute("user32.dll", EntryPoint = "SetClassLong")]
        public static extern uint SetClassLongPtr32(HandleRef hWnd, int nIndex, uint dwNewLong);

        /// <summary>
        /// NtQueryInformationProcess writes into this struct using the size from Marshal.SizeOf, so
        /// the field order and the pointer-sized field types decide where the parent process id
        /// lands.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ParentProcessUtilities
        {
            // These members must match PROCESS_BASIC_INFORMATION
            internal IntPtr Reserved1;
            internal IntPtr PebBaseAddress;
            internal IntPtr Reserved2_0;
            internal IntPtr Reserved2_1;
            internal IntPtr UniqueProcessId;
            internal IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ParentProcessUtilities processInformation, int processInformationLength, out int returnLength);

        private const int GCL_STYLE = -26;

        private static Process GetParentProcess()
        {
            return GetParentProcess(Process.GetCurrentProcess().Handle);
        }

        /// <summary>
        /// Queries information class 0, the basic process information. A nonzero status gives null,
        /// and so does a parent id that no longer names a running process, because GetProcessById
        /// then throws ArgumentException.
        /// </summary>
        private static Process GetParentProcess(IntPtr handle)
        {
            ParentProcessUtilities pbi = new ParentProcessUtilities();
            int returnLength;
            int status = NtQueryInformationProcess(handle, 0, ref pbi, Marshal.SizeOf(pbi), out returnLength);
            if (status != 0)
                return null;

            try
            {
                return Process.GetProcessById(pbi.InheritedFromUniqueProcessId.ToInt32());
            }
            catch (ArgumentException)
            {
                // not found
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Scales a pixel size by the DPI multiplier and truncates toward zero; 13 px at a
        /// multiplier of 1.5 gives 19.5, which becomes 19.
        /// </summary>
        private static int RearrangePixel(int pixels)
        {
            return (int)(sScaleMultiplier * pixels);
        }

        /// <summary>
        /// If building the font from sFontName throws, the control keeps its current font name and
        /// only the scaled pixel size is applied.
        /// </summary>
        private void SetFont(Control control, int pixelSize)
        {
            try
            {
                control.Font = new Font(sFontName, RearrangePixel(pixelSize), FontStyle.Regular, GraphicsUnit.Pixel, 0);
            }
            catch
            {
                control.Font = new Font(control.Font.Name, RearrangePixel(pixelSize), FontStyle.Regular, GraphicsUnit.Pixel, 0);
            }
        }

        /// <summary>
        /// Any attempt to close the form ends the process with -2 through SleepAndExit.
        /// </summary>
        private void ClosingForm(object o, FormClosingEventArgs e)
        {
            SleepAndExit(-2);
        }

        /// <summary>
        /// LinkData is cast with "as string", so the link must carry a string for the shell to
        /// open.
        /// </summary>
        private void HandleLinkClick(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Logger.Info("HandleLinkClick");
            var path = e.Link.LinkData as string;
            System.Diagnostics.Process.Start(path);
        }

        /// <summary>
        /// Starts BrilaLix.exe from the install directory and then exits with 0 whatever the value
        /// of result.
        /// </summary>
        private void LaunchBrilaLix()
        {
            Logger.Info("Launching BrilaLix");
            string BrilaLixPath = Path.Combine(installerProperties.InstallDir, "BrilaLix.exe");
            Logger.Info("BrilaLix path is {0}", BrilaLixPath);

            Process.Start(BrilaLixPath);

            Environment.Exit(0);
        }

        private void ExitInstaller(Object sender, EventArgs e)
        {
            if (sChkLaunchBrilalix)
                LaunchBrilaLix();
            else
            {
                Logger.Info("Not starting brilalix");
                SleepAndExit(result);
            }
        }

        /// <summary>
        /// Reads the class style from CreateParams, ORs in the no-close bit and writes it to the
        /// window class through GCL_STYLE.
        /// </summary>
        private void DisableCloseButton()
        {
            Logger.Info("DisableCloseButton Start");
            var hWnd = new HandleRef(null, this.Handle);
            var classStyle = this.CreateParams;
            classStyle.ClassStyle = classStyle.ClassStyle | CP_NOCLOSE_BUTTON;
            var intPtr = new IntPtr(classStyle.ClassStyle);
            SetClassLong(hWnd, GCL_STYLE, intPtr);
        }

        /// <summary>
        /// Writes the base class style back unchanged, which drops the no-close bit set by
        /// DisableCloseButton.
        /// </summary>
        private void EnableCloseButton()
        {
            Logger.Info("EnableCloseButton Start");
            var hWnd = new HandleRef(null, this.Handle);
            var classStyle = this.CreateParams;
            var intPtr = new IntPtr(classStyle.ClassStyle);
            SetClassLong(hWnd, GCL_STYLE, intPtr);
        }

        /// <summary>
        /// Narrows the new style to 32 bits (ToInt32, then an unchecked uint cast) for the
        /// SetClassLong entry point, and widens the returned previous style back to an IntPtr; a
        /// style of 0x208 is passed as 0x208u.
        /// </summary>
        private IntPtr SetClassLong(HandleRef hWnd, int nIndex, IntPtr dwNewLong)
        {
            return new IntPtr((long)SetClassLongPtr32(hWnd, nIndex, unchecked((uint)dwNewLong.ToInt32())));
        }

        /// <summary>
        /// WorkerReportsProgress must be true, because the DoWork stages and RollBack call
        /// ReportProgress on this worker, and ReportProgress throws InvalidOperationException when
        /// the flag is off.
        /// </summary>
        private void InitializeBackgroundWorker()
        {
            bwInstallProduct = new BackgroundWorker();
            bwInstallProduct.DoWork += new DoWorkEventHandler(BWInstallProductDoWork);
            bwInstallProduct.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BWInstallProductRunWorkerCompleted);
            bwInstallProduct.ProgressChanged += new ProgressChangedEventHandler(BWInstallProductProgressChanged);
            bwInstallProduct.WorkerReportsProgress = true;
        }

        /// <summary>
        /// Only logs the percentage and the stage name that each ReportProgress call passes as
        /// UserState; nothing on screen is updated here.
        /// </summary>
        private void BWInstallProductProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
            {
                Logger.Info("Updating progress with data {0} and {1}", e.ProgressPercentage, e.UserState.ToString());
            }
        }

        /// <summary>
        /// An exception thrown out of DoWork arrives here as e.Error; it is reported as -23 and the
        /// process exits with -23 before any of the later branches run.
        /// </summary>
        private void BWInstallProductRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Logger.Error("Got exception in background worker:{0}", e.Error.ToString());
                InstallationalStats.ReportFailure(-23, installerProperties, vmName);

                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
                    HideInstallerForm();
                    System.Windows.Forms.MessageBox.Show("Failed to install BrilaLix. error: " + e.Error.ToString());
                }
                Environment.Exit(-23);
            }
            if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
            {
                EnableCloseButton();
            }
            // A zero result exits with 0 even if writing the generate-ID value throws, since that
            // exception is only logged. Any nonzero result, including rollback codes, leaves
            // through the else branch with the same log line.
            if (result == 0)
            {
                try
                {
                    SetGenerateIDKey();
                }
                catch (Exception ex)
                {
                    Logger.Error("Exception in SetGenerateIDKey: " + ex.ToString());
                }
                Logger.Info("Installation successfully completed");
                Environment.Exit(result);
            }

            else
            {
                Logger.Info("Pre-install checks failed");
                Environment.Exit(result);
            }
        }

        /// <summary>
        /// Does the same mutex and form cleanup as SleepAndExit but leaves the process running, so
        /// the failure message box can still be shown afterwards.
        /// </summary>
        public static void HideInstallerForm()
        {
            Logger.Info("HideInstallationForm start");
            if (sInstallerLock != null)
            {
                sInstallerLock.Close();
                sInstallerLock = null;
            }
            if (sThisForm != null)
            {
                sThisForm.Visible = false;
                sThisForm.Enabled = false;
            }
        }

        /// <summary>
        /// Stores GenerateID as 1 or 0 in UpdatedVersion on the entry for vmName; the completion
        /// handler catches and logs any exception thrown from here.
        /// </summary>
        private void SetGenerateIDKey()
        {
            if (installerProperties.GenerateID)
            {
                RegistryManager.Instance.mVmKeys[this.vmName].UpdatedVersion = 1;
            }
            else
            {
                RegistryManager.Instance.mVmKeys[this.vmName].UpdatedVersion = 0;
            }
        }

        private void SetWelcomePage()
        {
        }
            
        // this event handler is where the time-consuming work is done
        private void BWInstallProductDoWork(object sender, DoWorkEventArgs e)
        {
            // Each ReportProgress call passes a stage name. The Rolling_Back_Changes and
            // Reverting_Changes stages come from RollBack, which shares this worker.
            bwInstallProduct.ReportProgress(5, InstallerStages.Initialising.ToString());//5%
            PreInstallChecks preInstallChecks = new PreInstallChecks(installerProperties, installerProperties.InstallDir, installerProperties.DataDir);
            int preInstallCheckResult = preInstallChecks.PerformPreInstallChecks();

            Logger.Info("The Pre-Install check results are {0}", preInstallCheckResult);

            installerProperties.PreInstallCheckResults = preInstallCheckResult;

            // On a failed check nothing has been changed yet, so the method reports the code,
            // optionally shows a message looked up by the enum member's name, and returns without
            // any rollback.
            if (preInstallCheckResult != (int)InstallerCodes.Success)
            {
                Logger.Info("PreInstall Checks Failed");
                InstallationalStats.ReportFailure(preInstallCheckResult, installerProperties, vmName);

                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
                    string message = Locale.Strings.GetLocalizedString(Enum.GetName(typeof(InstallerCodes), preInstallCheckResult));
                    MessageBox.Show(message, "BrilaLix PreInstall Check Failed", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
                result = preInstallCheckResult;
                return;
            }

            // A non-success code from the mark-for-deletion check also returns before backup, so
            // no rollback runs for it either.
            result = BrilalixServices.CheckForBrilaLixServicesMarkForDeletion();

            if (result != (int)InstallerCodes.Success)
                return;

            if (installerProperties.IsUpgradeScenario)
            {
                Logger.Info("This is upgrade scenario, We will First try to back up data");
                //set backup path
                installerProperties.BackupInstallDir = string.Format("{0}.old", installerProperties.InstallDir.TrimEnd('\\'));
                installerProperties.BackupDataDir = string.Format("{0}.old", installerProperties.DataDir.TrimEnd('\\'));

                CreateBackup createBackUp = new CreateBackup(bwInstallProduct, installerProperties);
                // If the backup fails, deployment is skipped but the rollback block below still
                // runs, because result is no longer Success.
                result = createBackUp.CreateProductBackUp();
            }
            if (result == (int)InstallerCodes.Success)
            {
                bwInstallProduct.ReportProgress(5, InstallerStages.Copying_files.ToString());//5%
                DeployProduct deployProduct = new DeployProduct(bwInstallProduct, installerProperties);
                result = deployProduct.StartDeployment();
            }
            else
            {
                Logger.Error("Create Back up for upgrade result is {0}, rolling back changes if any", result);
            }

            // Because of short-circuit evaluation, the forced-rollback registry flag is read only
            // when every stage has succeeded.
            if (result != (int)InstallerCodes.Success || CheckForcedRollback())
            {
                RollBack rollBack = new RollBack(bwInstallProduct, installerProperties);
                // Upgrades restore the backed-up folders and registry, while fresh installs remove
                // what was deployed.
                bool isRolledBack = installerProperties.IsUpgradeScenario ? rollBack.RollBackUpgrade() : rollBack.RollBackFreshInstall();
                if (result == (int)InstallerCodes.Success)
                {
                    // A forced rollback after a successful deployment still exits nonzero, so
                    // callers can tell it apart from a real success.
                    result = (int)ExitCodes.ExitCode.ForcedRollback;
                }
                if (!isRolledBack)
                {
                    // The stage's failure code is kept and the flag is added on top; a forced
                    // rollback that fails exits as ForcedRollback | 0x00010000.
                    result |= MARK_ROLLBACK_FAILURE;
                }
            }
        }

        /// <summary>
        /// Returns true when HKCU\BrilaLix has ForcedRollback set to the DWORD 1 or the string "1".
        /// A string value makes the int cast throw, and the inner catch then reads it as a string.
        /// Any other value or type, or a missing key, ends in false; failures inside the inner
        /// catch reach the outer catch.
        /// </summary>
        private bool CheckForcedRollback()
        {
            Logger.Info("Checking for forced rollback");
            int rollback = 0;
            try
            {
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey("BrilaLix"))
                {
                    try
                    {
                        rollback = (int)regKey.GetValue("ForcedRollback", 0);
                        if (rollback == 1)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                        Logger.Info("forced rollback is not a dword");
                        string rollbackstr = (string)regKey.GetValue("ForcedRollback", "0");
                        if (rollbackstr.Equals("1"))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to check for forced rollback registry registy... Err : " + ex.ToString());
                return false;
            }
            return false;
        }

        /// <summary>
        /// Releases the mutex and hides the form before Environment.Exit, which doesn't return.
        /// </summary>
        public static void SleepAndExit(int errorCode)
        {
            Logger.Info("In SleepAndExit with " + errorCode);
            if (sInstallerLock != null)
            {
                sInstallerLock.Close();
                sInstallerLock = null;
            }
            // Need to hide the progress bar when Installation has failed.
            if (sThisForm != null)
            {
                sThisForm.Visible = false;
                sThisForm.Enabled = false;
            }
            Environment.Exit(errorCode);
        }
    }

    /// <summary>
    /// Maps an XML MachineEntry element with uuid and src attributes in the settings namespace
    /// named in the attribute.
    /// </summary>
    [XmlRoot(ElementName = "MachineEntry", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class MachineEntry
    {
        [XmlAttribute(AttributeName = "uuid")]
        public string Uuid
        {
            get;
            set;
        }
        [XmlAttribute(AttributeName = "src")]
        public string Src
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Because the list carries XmlElement rather than XmlArray, XmlSerializer reads and writes
    /// each entry as a repeated MachineEntry child with no wrapper element.
    /// </summary>
    [XmlRoot(ElementName = "MachineRegistry", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class MachineRegistry
    {
        [XmlElement(ElementName = "MachineEntry", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public List<MachineEntry> MachineEntry
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Each of the three child elements is held as a single string, not as a typed collection.
    /// </summary>
    [XmlRoot(ElementName = "MediaRegistry", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class MediaRegistry
    {
        [XmlElement(ElementName = "HardDisks", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public string HardDisks
        {
            get;
            set;
        }
        [XmlElement(ElementName = "DVDImages", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public string DVDImages
        {
            get;
            set;
        }
        [XmlElement(ElementName = "FloppyImages", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public string FloppyImages
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Holds the shared worker only to report progress stages; the caller picks RollBackUpgrade or
    /// RollBackFreshInstall, and either one's false return makes the caller add
    /// MARK_ROLLBACK_FAILURE.
    /// </summary>
    internal class RollBack
    {
        private BackgroundWorker bwInstallProduct = null;
        private InstallerProperties installerProperties = null;

        public RollBack(BackgroundWorker bwInstallProduct, InstallerProperties installerProperties)
        {
            this.bwInstallProduct = bwInstallProduct;
            this.installerProperties = installerProperties;
        }

        /// <summary>
        /// Returns false only when a required tag file is missing or when deleting the registry or
        /// folders throws. A failed COM deregistration is logged and the steps go on.
        /// </summary>
        internal bool RollBackFreshInstall()
        {
            Logger.Info("Inside RollBackFreshInstall");
            bwInstallProduct.ReportProgress(50, InstallerStages.Rolling_Back_Changes.ToString());//50% in fresh install

            if (Oem.Instance.IsTagTextFilePresentForOem)
            {
                string curDir = AppDomain.CurrentDomain.BaseDirectory;
                Logger.Info("the tag File  directory is " + curDir);

                string tagFilePath = Path.Combine(curDir, "tag.txt");
                // The tag file is looked for next to the running executable, in AppDomain's base
                // directory, and only for OEMs that need it.
                if (!File.Exists(tagFilePath))
                {
                    Logger.Info("Unable to find the tag file so RollBack will not work.");
                    return false;
                }
            }
            // Stops the program and uninstalls its services before any files are moved or deleted
            // below.
            InstallerUtils.InstallerUtils.QuitBrilalixHard();
            BrilalixServices brilalixServices = new BrilalixServices(installerProperties);
            brilalixServices.UninstallBrilalixServices();
            try
            {
                Utils.DeregisterComComponents(installerProperties.InstallDir);
            }
            catch (System.Exception)
            {
                Logger.Error("Error in deregisterComComponent");
            }
            //move data to temp
            if (installerProperties.DataFileRestoreSuccess)
            {
                Logger.Info("inside data rollback back to temp");
                string tempDataPath = Path.Combine(installerProperties.DataDir, @"Android\Data.vdi");
                string tmpPath = Path.GetTempPath();
                string EmergencyDataPath = Path.Combine(tmpPath, Strings.TmpVdiData);
                InstallerUtils.InstallerUtils.FileMoveThenCopy(tempDataPath, EmergencyDataPath, installerProperties);
            }

            //move sdcard to temp
            if (installerProperties.SdCardFileRestoreSuccess)
            {
                Logger.Info("inside sdcard rollback back to temp");
                string tempSdCardPath = Path.Combine(installerProperties.DataDir, @"Android\SDCard.vdi");
                string tmpPath = Path.GetTempPath();
                string EmergencySdCardPath = Path.Combine(tmpPath, Strings.TmpVdiSDCard);
                InstallerUtils.InstallerUtils.FileMoveThenCopy(tempSdCardPath, EmergencySdCardPath, installerProperties);
            }
            bwInstallProduct.ReportProgress(25, InstallerStages.Reverting_Changes.ToString());//75% in fresh install
            try
            {
                InstallerUtils.InstallerUtils.DeleteBrilalixRegistry();
                InstallerUtils.InstallerUtils.DeleteBrilaLixFolders(installerProperties.InstallDir, installerProperties.DataDir);
                Logger.Info("Done RollBackFreshInstall");
            }
            catch (Exception ex)
            {
                // Although the message says the error is ignored, the method returns false here,
                // so the caller records a rollback failure.
                Logger.Info("Ignoring error in deleting registries and brilalix folders ex :{0}", ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Every step runs inside one try block, so any exception, like any failed step, returns
        /// false and leaves later steps undone.
        /// </summary>
        internal bool RollBackUpgrade()
        {
            try
            {
                Logger.Info("Inside RollBackUpgrade");
                bwInstallProduct.ReportProgress(50, InstallerStages.Rolling_Back_Changes.ToString());//50% in upgrade

                InstallerUtils.InstallerUtils.QuitBrilalixHard();

                //We need to have back up of current registries,
                //delete all brilalix registry and then restore from back up
                if (InstallerUtils.InstallerUtils.BackUpRegistryExists(RegistryManager.Instance.BaseKeyPath))
                {
                    // Current keys are deleted only when a registry backup exists; RestoreRegistry
                    // runs either way, and its failure stops the rollback.
                    InstallerUtils.InstallerUtils.DeleteBrilalixRegistry(false, RegistryManager.Instance.BaseKeyPath);
                }
                if (!InstallerUtils.InstallerUtils.RestoreRegistry(RegistryManager.Instance.BaseKeyPath, installerProperties.IsPrevInstallationRegistryPermissionWithFullAccess))
                {
                    Logger.Error("RestoreRegistry failed");
                    return false;
                }
                Logger.Info("Restore Registry Successful ");

                bwInstallProduct.ReportProgress(25, InstallerStages.Reverting_Changes.ToString());//75% in upgrade
                //delete new folders and rename back-up
                if (Directory.Exists(installerProperties.BackupDataDir))
                {
                    // The data folder is restored first and then the install folder, each only if
                    // its .old backup folder exists; a failed move returns false at once.
                    if (!InstallerUtils.InstallerUtils.MoveBackUpFoldersToOrigin(installerProperties.BackupDataDir, installerProperties.DataDir))
                    {
                        Logger.Error("move operation failed");
                        return false;
                    }
                    //Roll back must recover even if operation fails
                    if (InstallerUtils.InstallerUtils.SetFolderPermissions(installerProperties.DataDir))
                    {
                        Logger.Info("Operation Successful");
                    }
                }
                if (Directory.Exists(installerProperties.BackupInstallDir))
                {
                    if (!InstallerUtils.InstallerUtils.MoveBackUpFoldersToOrigin(installerProperties.BackupInstallDir, installerProperties.InstallDir))
                    {
                        Logger.Error("move operation failed");
                        return false;
                    }
                }
                // Upgrades from a non-unified build also need the LogRotator service back, and the
                // firewall rule under the service name is replaced with one pointing at
                // HD-Plus-Service.exe in the restored install folder.
                if (installerProperties.IsUpgradeFromNonUnifiedBuild)
                {
                    Logger.Info("Upgrade is from a non-unified build, attempting to install LogRotator service");
                    if (!InstallerUtils.InstallerUtils.InstallLogRotatorService(installerProperties.InstallDir))
                    {
                        Logger.Error("Couldn't install LogRotator service, failing");
                        return false;
                    }

                    Logger.Info("Removing old {0} firewall rule and adding for Plus-Service", Strings.BrilalixServiceString);
                    InstallerUtils.InstallerUtils.RemoveFirewallRule(Strings.BrilalixServiceString);
                    InstallerUtils.InstallerUtils.AddFirewallRuleForPlusService(Strings.BrilalixServiceString, Path.Combine(installerProperties.InstallDir, "HD-Plus-Service.exe"));
                }
                // Reinstalls the Plus-Service only when it existed before the upgrade, and fails
                // if its executable isn't in the restored install folder.
                if (installerProperties.DoesHDPlusSvcExist)
                {
                    Logger.Info("Plus-Service existed in the previous build, attempting to install");
                    string HDAppService = Path.Combine(installerProperties.InstallDir, "HD-Plus-Service.exe");
                    if (!File.Exists(HDAppService))
                    {
                        Logger.Error("Couldn't install Plus-Service, failing");
                        return false;
                    }
                    Logger.Info("File found at source, installing service");
                    ServiceManager.Install(Strings.GetHDPlusAndroidServiceName("Android"), Strings.GetAndroidPlusServiceDisplayName("Android"), HDAppService);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Error Occured, Err : {0} ", ex.ToString()));
                return false;
            }
            return true;
        }
    }

}
