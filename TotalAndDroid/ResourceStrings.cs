namespace TotalAndDroid
{
    using System.Collections.Generic;

    /// <summary>
    /// The names and messages of the plug-in, by id.
    /// </summary>
    public static class ResourceStrings
    {
        /// <summary>
        /// Keys are the ids passed to DecodeString and must be unique; a duplicate key makes this
        /// initializer throw, and every later use of the class then fails with
        /// TypeInitializationException. Each "/[Device]/..." path is "/" plus DataDirectoryName,
        /// "/", and the matching name, so change them together. Entries with {0} or {1} need that
        /// many string.Format arguments. In the two FsServerLogOutput formats, the second leaves
        /// out the new line and the exception.
        /// </summary>
        private static readonly Dictionary<int, string> Texts = new Dictionary<int, string>
        {
            // Names and paths of TotalAndDroidFsService.
            { -1359601326, @"Android\android-sdk\platform-tools\adb.exe" }, // AdbRelativePath
            { -1359599911, "adb.exe" }, // AdbTempFile
            { -1359600085, "Connect TCPIP Device" }, // PCRoot
            { -1359600078, "New Version.txt" }, // UpgradeItem
            { -1359600098, "[Device]" }, // DataDirectoryName
            { -1359600021, "/[Device]" }, // PartitionsRoot
            { -1359600025, "Applications" }, // ApplicationsName
            { -1359600012, "/[Device]/Applications" }, // ApplicationsRoot
            { -1359600045, "[No Files]" }, // NoFilesMessage
            { -1359599681, "[Refresh]" }, // RecyleBin
            { -1359599717, "deletemenu" }, // DeleteMenuCommand
            { -1359599726, "logcat.txt" }, // DeviceLogName
            { -1359599635, "/[Device]/logcat.txt" }, // DeviceLogPath
            { -1359599630, "Options" }, // OptionsItem
            { -1359599673, "Reboot" }, // RebootName
            { -1359599663, "/[Device]/Reboot" }, // RebootPath
            { -1359599835, "screenshot.png" }, // ScreenShotName
            { -1359599857, "/[Device]/screenshot.png" }, // ScreenShotPath
            { -1359599765, "Reboot Recovery" }, // RebootRecoveryName
            { -1359599759, "/[Device]/Reboot Recovery" }, // RebootRecoveryPath
            { -1359599791, "Reboot Sideload" }, // RebootSideloadName
            { -1359600449, "/[Device]/Reboot Sideload" }, // RebootSideloadPath
            { -1359600481, "Reboot Sideload Auto Reboot" }, // RebootSideloadAutoRebootName
            { -1359600403, "/[Device]/Reboot Sideload Auto Reboot" }, // RebootSideloadAutoRebootPath
            { -1359600395, "Reboot Safe Mode" }, // RebootSafeModeName
            { -1359600443, "/[Device]/Reboot Safe Mode" }, // RebootSafeModePath
            { -1359600593, "Reboot Bootloader" }, // RebootBootloaderName
            { -1359600629, "/[Device]/Reboot Bootloader" }, // RebootBootloaderPath
            { -1359600535, "dmesg.txt" }, // KernelLogName
            { -1359600539, "/[Device]/dmesg.txt" }, // KernelLogPath
            { -1359600565, "bugreport.txt" }, // BugReportName
            { -1359600549, "/[Device]/bugreport.txt" }, // BugReportPath
            { -1359600211, "PC" }, // PCSerialNumber

            // Delete menu.
            { -1359600700, "Deleting the directory and all its entries..." },
            { -1359600851, "The directory and all its entries were deleted." },
            { -1359600884, "Unable to delete '{0}'. Reason: {1}" },
            { -1359600716, "Delete the selected files of '{0}'?" },
            { -1359601497, "The selected files were deleted." },
            { -1359601511, "Unable to delete the selected files of '{0}'. Reason: {1}" },

            // Options, installation and uninstallation.
            { -1359597881, "Waiting for the options to be closed..." },
            { -1359598042, "Uninstall application?" },
            { -1359598078, "Do you really want to uninstall '{0}'?" },
            { -1359601630, "Uninstalling application..." },
            { -1359601661, "Application uninstalled:{0}{1}" },
            { -1359601539, "Unable to uninstall application:{0}{1}" },
            { -1359597966, "Waiting for the uninstallation to be confirmed..." },
            { -1359601238, "Installing application..." },
            { -1359601227, "Application installed." },
            { -1359601176, "Application already installed." },
            { -1359601216, "Unable to install application:" },
            { -1359597651, "Waiting for the installation options to be chosen..." },
            { -1359598584, ".apk" }, // installable file suffix

            // TCP/IP devices.
            { -1359598587, "Invalid address '{0}', expected IP:Port." },
            { -1359598479, "device" }, // state of a connected TCP/IP device
            { -1359598516, "Connected to {0}." },
            { -1359598507, "Unable to save the last used address: {0}" },
            { -1359598205, "Unable to connect to {0}." },
            { -1359598097, ":" }, // IP separator

            // FsServerLogOutput: {0} new line, {1} message, {2} exception.
            { -1359600977, "{1}{0}{2}" },
            { -1359600975, "{1}" },
        };

        /// <summary>
        /// Gets the text of the given id.
        /// </summary>
        /// <param name="id">The text id.</param>
        /// <returns>The text.</returns>
        public static string DecodeString(int id)
        {
            // An unknown id throws KeyNotFoundException; there is no fallback text.
            return Texts[id];
        }
    }
}
