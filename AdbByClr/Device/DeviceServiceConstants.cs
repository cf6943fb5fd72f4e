namespace AdbByClr.Device
{
    using System.Text.RegularExpressions;

    using AdbByClr.Communication;

    /// <summary>
    /// Request bytes, shell command templates and adb service names used by the device service.
    /// </summary>
    public static class DeviceServiceConstants
    {
        /// <summary>
        /// Built once when the type is first used. Every caller shares this array, so it must not
        /// be modified.
        /// </summary>
        public static readonly byte[] GetDevicesRequest = AdbChannel.CreateAdbRequest("host:devices");

        /// <summary>
        /// A line of the host:devices reply: SERIAL, tab, STATE
        /// </summary>
        public static readonly Regex DeviceListInfoRegEx = new Regex(@"^(\S+)\s+(\S+)", RegexOptions.Compiled);

        // interactive shell commands
        public static readonly string BusyboxCommand = "busybox";
        /// <summary>
        /// {0} and {1} take option flags. {2} takes the package path, which is quoted so a path
        /// with spaces stays one argument.
        /// </summary>
        public static readonly string InstallInteractiveCommand = "pm install {0} {1} \"{2}\"";
        public static readonly string ListPackagesCommand = "pm list packages";
        public static readonly string UninstallCommand = "pm uninstall {0}";
        /// <summary>
        /// This prefix is echoed in front of the serial so the reply line can be found and split
        /// from its value.
        /// </summary>
        public static readonly string DeviceIdObtainingCommand = "ro.serialno=";
        public static readonly string DeviceIdCommand = "echo " + DeviceIdObtainingCommand + "$(getprop ro.serialno)";

        // device services
        public static readonly string LogCatCommand = "shell:logcat -d *:{0}";
        public static readonly string BugreportCommand = "shell:bugreport";
        public static readonly string DmesgCommand = "shell:dmesg";
        /// <summary>
        /// Entries starting with "shell:" run through the device shell. The others name an adb
        /// service directly.
        /// </summary>
        public static readonly string RemountCommand = "remount:";
        public static readonly string CaptureScreenCommand = "framebuffer:";
        public static readonly string RootCommand = "root:";
        public static readonly string RebootCommand = "reboot:";
        public static readonly string RebootToRecoveryCommand = "reboot:recovery";
        public static readonly string RebootToBootloaderCommand = "reboot:bootloader";
        public static readonly string RebootToDownloadCommand = "reboot:download";
        public static readonly string RebootToSideloadCommand = "reboot:sideload";
        public static readonly string RebootToSideloadAutoRebootCommand = "reboot:sideload-auto-reboot";
        /// <summary>
        /// The two commands are joined by ';', so the reboot runs even if setprop reports an error.
        /// </summary>
        public static readonly string RebootToSafeModeCommand = "shell:setprop persist.sys.safemode 1;reboot";
        public static readonly string HotRebootCommand = "shell:setprop ctl.restart zygote";
        public static readonly string PowerOffCommand = "shell:reboot -p";
    }
}
