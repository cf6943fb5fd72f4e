namespace AdbByClr.Device
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using AdbByClr.Communication;

    /// <summary>
    /// Device operations carried out through adb. Methods that take a DeviceInfo act on that one
    /// device. The service names and shell commands they rely on are in DeviceServiceConstants.
    /// Completion of the returned tasks is the only signal the caller gets that an operation has
    /// finished.
    /// </summary>
    public interface IDeviceService
    {
        /// <summary>
        /// Returns the list of devices connected to the host computer
        /// </summary>
        Task<IEnumerable<DeviceInfo>> GetDevicesAsync();

        /// <summary>
        /// Returns the list of devices connected to the host computer in parallel mode; this method ensures that any long running operation done by one device
        /// will not block the other devices from being evaluated
        /// </summary>
        Task<IEnumerable<DeviceInfo>> GetDevicesInParallel();

        /// <summary>
        /// Test whether busybox is available on the target device
        /// </summary>
        Task<bool> GetBusyBoxAvailableAsync(DeviceInfo device);

        /// <summary>
        /// The installation process will first attempt to install the package to a destination provided by the platform,
        /// in order: primary storage (usually /data/local/tmp/), removable secure containers (external SD card) and vendor
        /// provided locations. If the installation will fail in these three locations, it will not automatically attempt
        /// other locations.
        /// </summary>
        /// <param name="remotePath">The path on the device to store the package in temporarily.<example>For example ‘/data/loca/tmp/’.</example></param>
        Task<OperationReply> InstallApplicationAsync(DeviceInfo deviceInfo, string remotePath, InstallationOptions options = null);

        /// <summary>
        /// Returns the lines of thelog file for this device
        /// </summary>
        Task<IEnumerable<string>> GetLogcatAsync(DeviceInfo deviceInfo, LogcatPriority logCatPriority = LogcatPriority.Verbose);

        /// <summary>
        /// Returns the lines of the bugreport log for this device
        /// </summary>
        Task<IEnumerable<string>> GetBugreportAsync(DeviceInfo deviceInfo);

        /// <summary>
        /// Returns the lines of the kernel log for this device
        /// </summary>
        Task<IEnumerable<string>> GetKernelLogAsync(DeviceInfo deviceInfo);

        /// <summary>
        /// Returns the installed applications through the package manager
        /// </summary>
        Task<IEnumerable<ApplicationEntry>> GetInstalledApplicationsAsync(DeviceInfo deviceInfo);

        /// <summary>
        /// Removes the package with the given name through the package manager. The reply carries
        /// the outcome reported by the device, which may be a failure even when the command itself
        /// was sent and completed without any error.
        /// </summary>
        Task<OperationReply> UninstallApplicationAsync(DeviceInfo deviceInfo, string packageName);

        /// <summary>
        /// Returns the device id, value used to identify the device from the host computer
        /// </summary>
        Task<DeviceIdReply> GetDeviceIdAsync(DeviceInfo deviceInfo);

        /// <summary>
        /// Returns an object to track the progress of the operation
        /// </summary>
        Task<object> RebootAsync(DeviceInfo deviceInfo, RebootOption rebootOption = RebootOption.None);

        /// <summary>
        /// Returns a Device image (screen capture) using raw image data format
        /// </summary>
        Task<DeviceImageReply> CaptureScreenAsync(DeviceInfo deviceInfo, CancellationToken cancelToken, ITotalProgress<int> progress);

        /// <summary>
        /// Executes a custom shell command on a device
        /// </summary>
        Task<IEnumerable<string>> ExecuteCustomShellCommandAsync(DeviceInfo deviceInfo, string command);
    }
}
