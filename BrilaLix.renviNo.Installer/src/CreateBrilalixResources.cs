/*
 * Removes old product shortcuts and creates new ones on the all-users desktop, then copies each
 * new desktop shortcut into the all-users start menu. CreateResources deletes the OEM-listed names
 * and the fixed legacy names before it creates the HD-RunApp shortcut, so a new shortcut that
 * shares a listed name is not removed afterwards. Both methods create the desktop .lnk first,
 * because the start-menu step copies that file and is skipped when creation fails.
 */
using System;
using System.IO;
using System.Xml.Schema;
using System.Xml.XPath;

using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.InstallerUtils;


namespace BrilaLix.renviNo.Installer
{
	class CreateBrilalixResources
	{
        /// <summary>
        /// Environment.SpecialFolder value for the all-users desktop, resolved through
        /// InstallerUtils.GetFolderPath.
        /// </summary>
        const int CSIDL_COMMON_DESKTOPDIRECTORY = 25;
        const int CSIDL_COMMON_STARTMENU = 22;

        /// <summary>
        /// Any exception is logged and swallowed, so the caller carries on without these shortcuts;
        /// a false return from CreateStartMenuShortcut is ignored as well.
        /// </summary>
        internal void CreateGameManagerShortcutsAndIcons(string gameManagerDir)
        {
            try
            {
                string iconLocation = Path.Combine(gameManagerDir, "BrilaLix.ico");
                string shortcutTarget = Path.Combine(gameManagerDir, "BrilaLix.exe");                
                string desktopShortcutFileName = Oem.Instance.DesktopShortcutFileName;

                string publicDesktopDir = InstallerUtils.InstallerUtils.GetFolderPath(CSIDL_COMMON_DESKTOPDIRECTORY);
                string shortcutFile = Path.Combine(publicDesktopDir, desktopShortcutFileName);

                // The start-menu shortcut is only created when the desktop shortcut was created
                // successfully.
                if (InstallerUtils.InstallerUtils.CreateShortcut(shortcutTarget, shortcutFile, iconLocation))
                {
                    // shortcutFile is a full path, and Path.Combine returns a rooted second
                    // argument unchanged, so CreateStartMenuShortcut copies this same file.
                    InstallerUtils.InstallerUtils.CreateStartMenuShortcut(shortcutFile);
                }

            }
            catch (Exception err)
            {
                Logger.Error("got exception in creating gamemanager shortcuts, ignoring the errors err:{0}", err.ToString());
            }
        }

		internal void CreateResources(string installDir, string dataDir)
		{		
            Logger.Info("CreateResources start");

            // delete the old shortcut                        
            System.ComponentModel.BindingList<string> filenames = 
                Oem.Instance.DeleteDesktopShortcutFileNames;
            // Old shortcut names from the OEM list are removed from both the start launcher and
            // the start menu before the new shortcuts are made.
            if (filenames.Count > 0)
            {
                // Each name is resolved against the all-users desktop and against the all-users
                // start menu root, and a name missing from either place is skipped. An exception
                // here is not caught, so it ends CreateResources before any shortcut is created.
                foreach (string s in filenames)
                {
                    Logger.Info("Deleting shortcut: " + s);
                    InstallerUtils.InstallerUtils.DeleteStartLauncherShortcut(s);
                    InstallerUtils.InstallerUtils.DeleteStartMenuShortcut(s);
                }
                
            }

            // Failing to delete the legacy start-menu shortcuts is logged and does not stop
            // shortcut creation.
            try
            {
                Logger.Info("Deleting HD-StartLauncer shortcut from Start Menu");
                // Both paths are relative to the all-users start menu: one sits at its root and
                // one inside Programs\BrilaLix.
                InstallerUtils.InstallerUtils.DeleteStartMenuShortcut(@"Start BrilaLix.lnk");
                InstallerUtils.InstallerUtils.DeleteStartMenuShortcut(@"Programs\BrilaLix\Start BrilaLix.lnk");
            }
            catch (Exception err)
            {
                Logger.Error("Failed to delete hd start launcher shortcut...Err : " + err.ToString());
            }

            #region CreateShortcuts
            Logger.Info("Creating shortcuts for non GM installation");
            string desktopShortcutFileName = Oem.Instance.DesktopShortcutFileName;

            // When the OEM gives no desktop shortcut name, neither the desktop shortcut nor the
            // start-menu shortcut is created.
            if (!string.IsNullOrEmpty(desktopShortcutFileName))
            {
                string publicDesktopDir = InstallerUtils.InstallerUtils.GetFolderPath(CSIDL_COMMON_DESKTOPDIRECTORY);
                String shortcutFile = Path.Combine(publicDesktopDir, desktopShortcutFileName);                
                String IconLocation = installDir + "\\ProductLogo.ico";
                string startLauncherFile = Path.Combine(installDir, Strings.EMULATOR_NAME + "HD-RunApp.exe");

                if (InstallerUtils.InstallerUtils.CreateShortcut(startLauncherFile, shortcutFile, IconLocation))
                {
                   
                        Logger.Info("the desktop shortcut created successfully, Now trying to create the start menu shortcut");
                        // Only the file name is passed; CreateStartMenuShortcut joins it to the
                        // all-users desktop, which rebuilds shortcutFile.
                        InstallerUtils.InstallerUtils.CreateStartMenuShortcut(desktopShortcutFileName);
                    
                }                
            }

            #endregion
        }
    }
}
