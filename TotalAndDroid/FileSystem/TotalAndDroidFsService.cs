namespace TotalAndDroid.FileSystem
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using AdbByClr;
    using AdbByClr.Communication;
    using AdbByClr.Device;
    using AdbByClr.FileSystem;
    using AdbByClr.Logging;
    using AdbByClr.Sync;
    using TotalAndDroid.AdbResources;
    using TotalAndDroid.Interactivity;
    using TotalByClr.Server.Interface;
    using TotalByClr.Server.Interface.Unix;

    /// <summary>
    /// Offers ADB on Android device features to Total Commander.
    /// </summary>
    [Export(typeof(IFsService))]
    public partial class TotalAndDroidFsService : IDisposable, IFsService
    {
        /// <summary>
        /// The ADB executable path relative to the program files folder.
        /// </summary>
        private readonly string AdbRelativePath = ResourceStrings.DecodeString(-1359601326);

        /// <summary>
        /// The ADB executable file name.
        /// </summary>
        private readonly string AdbFileName;

        /// <summary>
        /// Temporary directory for ADB server executables.
        /// </summary>
        private readonly string AdbTempDirectory = "TotalAndDroid";

        /// <summary>
        /// Temporary ADB executable.
        /// </summary>
        private readonly string AdbTempFile = ResourceStrings.DecodeString(-1359599911);

        /// <summary>
        /// Identifies the item that connects a TCP/IP device.
        /// </summary>
        private readonly string PCRoot = ResourceStrings.DecodeString(-1359600085);

        /// <summary>
        /// The upgrade item for a newer version.
        /// </summary>
        private readonly string UpgradeItem = ResourceStrings.DecodeString(-1359600078);

        /// <summary>
        /// The data directory shown in the device root.
        /// </summary>
        private readonly string DataDirectoryName = ResourceStrings.DecodeString(-1359600098);

        /// <summary>
        /// Identifies the device feature directory.
        /// </summary>
        private readonly string PartitionsRoot = ResourceStrings.DecodeString(-1359600021);

        /// <summary>
        /// The name of the installed applications directory.
        /// </summary>
        private readonly string ApplicationsName = ResourceStrings.DecodeString(-1359600025);

        /// <summary>
        /// Identifies the installed applications of the device.
        /// </summary>
        private readonly string ApplicationsRoot = ResourceStrings.DecodeString(-1359600012);

        /// <summary>
        /// Message that no files are available.
        /// </summary>
        private readonly string NoFilesMessage = ResourceStrings.DecodeString(-1359600045);

        /// <summary>
        /// The item added to a directory whose sizes were computed.
        /// </summary>
        private readonly string RecyleBin = ResourceStrings.DecodeString(-1359599681);

        /// <summary>
        /// The command that opens the delete menu.
        /// </summary>
        private readonly string DeleteMenuCommand = ResourceStrings.DecodeString(-1359599717);

        /// <summary>
        /// Text that identifies the device log file.
        /// </summary>
        private readonly string DeviceLogName = ResourceStrings.DecodeString(-1359599726);

        /// <summary>
        /// The device path of the device log file.
        /// </summary>
        private readonly string DeviceLogPath = ResourceStrings.DecodeString(-1359599635);

        /// <summary>
        /// Identifies the options item.
        /// </summary>
        private readonly string OptionsItem = ResourceStrings.DecodeString(-1359599630);

        /// <summary>
        /// Text that identifies the reboot item.
        /// </summary>
        private readonly string RebootName = ResourceStrings.DecodeString(-1359599673);

        /// <summary>
        /// The device path of the reboot item.
        /// </summary>
        private readonly string RebootPath = ResourceStrings.DecodeString(-1359599663);

        /// <summary>
        /// Text that identifies the screenshot file.
        /// </summary>
        private readonly string ScreenShotName = ResourceStrings.DecodeString(-1359599835);

        /// <summary>
        /// The device path of the screenshot file.
        /// </summary>
        private readonly string ScreenShotPath = ResourceStrings.DecodeString(-1359599857);

        /// <summary>
        /// Text that identifies the reboot recovery item.
        /// </summary>
        private readonly string RebootRecoveryName = ResourceStrings.DecodeString(-1359599765);

        /// <summary>
        /// The device path of the reboot recovery item.
        /// </summary>
        private readonly string RebootRecoveryPath = ResourceStrings.DecodeString(-1359599759);

        /// <summary>
        /// Text that identifies the reboot sideload item.
        /// </summary>
        private readonly string RebootSideloadName = ResourceStrings.DecodeString(-1359599791);

        /// <summary>
        /// The device path of the reboot sideload item.
        /// </summary>
        private readonly string RebootSideloadPath = ResourceStrings.DecodeString(-1359600449);

        /// <summary>
        /// Text that identifies the reboot sideload auto reboot item.
        /// </summary>
        private readonly string RebootSideloadAutoRebootName = ResourceStrings.DecodeString(-1359600481);

        /// <summary>
        /// The device path of the reboot sideload auto reboot item.
        /// </summary>
        private readonly string RebootSideloadAutoRebootPath = ResourceStrings.DecodeString(-1359600403);

        /// <summary>
        /// Text that identifies the reboot safe mode item.
        /// </summary>
        private readonly string RebootSafeModeName = ResourceStrings.DecodeString(-1359600395);

        /// <summary>
        /// The device path of the reboot safe mode item.
        /// </summary>
        private readonly string RebootSafeModePath = ResourceStrings.DecodeString(-1359600443);

        /// <summary>
        /// Text that identifies the reboot bootloader item.
        /// </summary>
        private readonly string RebootBootloaderName = ResourceStrings.DecodeString(-1359600593);

        /// <summary>
        /// The device path of the reboot bootloader item.
        /// </summary>
        private readonly string RebootBootloaderPath = ResourceStrings.DecodeString(-1359600629);

        /// <summary>
        /// Text that identifies the kernel log file.
        /// </summary>
        private readonly string KernelLogName = ResourceStrings.DecodeString(-1359600535);

        /// <summary>
        /// The device path of the kernel log file.
        /// </summary>
        private readonly string KernelLogPath = ResourceStrings.DecodeString(-1359600539);

        /// <summary>
        /// Text that identifies the bugreport file.
        /// </summary>
        private readonly string BugReportName = ResourceStrings.DecodeString(-1359600565);

        /// <summary>
        /// The device path of the bugreport file.
        /// </summary>
        private readonly string BugReportPath = ResourceStrings.DecodeString(-1359600549);

        /// <summary>
        /// The serial number for the PC.
        /// </summary>
        private readonly string PCSerialNumber = ResourceStrings.DecodeString(-1359600211);

        /// <summary>
        /// Maps the serial number to device information.
        /// </summary>
        private Dictionary<string, DeviceInfo> serialNumberToDevice;

        /// <summary>
        /// Indicates whether the serial number message is shown, only once.
        /// </summary>
        private bool showSerialNumberMessage = true;

        /// <summary>
        /// Parallel execution resistant and monotone process and service id.
        /// </summary>
        private int id;

        /// <summary>
        /// The callback urged to present something to the GUI that requires an answer.
        /// </summary>
        private RequestCallback requestCallback;

        /// <summary>
        /// The progress callback.
        /// </summary>
        private ProgressCallback progressCallback;

        /// <summary>
        /// The log message callback.
        /// </summary>
        private LogMessageCallback logMessageCallback;

        /// <summary>
        /// Contains the directory sizes of the current folder.
        /// </summary>
        private DirectorySizes directorySizes = null;

        /// <summary>
        /// The user interaction service.
        /// </summary>
        [Import(typeof(IUserInteractionService))]
        public IUserInteractionService InteractionService;

        /// <summary>
        /// Initializes a new instance of the <see cref="TotalAndDroidFsService" /> class.
        /// </summary>
        public TotalAndDroidFsService()
        {
            // ProgramFilesX86 is used for the installed ADB path, and Initialize prefers that file
            // when it exists.
            AdbFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), AdbRelativePath);
            serialNumberToDevice = new Dictionary<string, DeviceInfo>();
            // Map keys are top-level path names with a leading backslash, not raw serial numbers.
            // The fixed items carry PCSerialNumber, so DevicePairToNetSystemInfo lists them as
            // files instead of device directories. UpdateDevices rebuilds the same two entries.
            serialNumberToDevice.Add(@"\" + PCRoot, new DeviceInfo(PCSerialNumber, string.Empty));
            serialNumberToDevice.Add(@"\" + OptionsItem, new DeviceInfo(PCSerialNumber, string.Empty));
        }

        #region Import
        /// <summary>
        /// Gets or sets the file system service.
        /// </summary>
        [Import]
        public IFileSystemService FileSystemService { get; set; }

        /// <summary>
        /// Gets or sets the sync service.
        /// </summary>
        [Import]
        public ISyncService SyncService { get; set; }

        /// <summary>
        /// Gets or sets the device service.
        /// </summary>
        [Import]
        public IDeviceService DeviceService { get; set; }

        /// <summary>
        /// Gets or sets the communication service.
        /// </summary>
        [Import]
        public ICommunicationService CommunicationService { get; set; }

        /// <summary>
        /// Gets or sets the logger.
        /// </summary>
        [Import(typeof(ILogger))]
        public ILogger Logger { get; set; }

        /// <summary>
        /// Gets or sets the version controller.
        /// </summary>
        [Import]
        public IVersionService VersionService { get; set; }
        #endregion

        #region IFsService

        /// <summary>
        /// Gets the name of the file system service.
        /// </summary>
        /// <value>
        /// The name of the file system service.
        /// </value>
        public string Name
        {
            get { return "TotalAndDroid"; }
        }

        /// <summary>
        /// Initializes the TotalAndDroidFsService.
        /// </summary>
        /// <param name="id">The id of the process instance.</param>
        /// <param name="progressCallback">Indicates the progress to the GUI thread.</param>
        /// <param name="logMessageCallback">Logs a message for the GUI thread.</param>
        /// <param name="reqestCallback">Requested the GUI for a specific function.</param>
        public void Initialize(int id, ProgressCallback progressCallback, LogMessageCallback logMessageCallback, RequestCallback reqestCallback)
        {
            this.id = id;
            this.requestCallback = reqestCallback;
            this.progressCallback = progressCallback;
            this.logMessageCallback = logMessageCallback;
            // Only an FsServerLogOutput can be bound to the host's log callback; any other logger
            // keeps its own settings.
            var logger = Logger as FsServerLogOutput;
            if (logger != null)
            {
                logger.LogCallback = logMessageCallback;
                logger.CurrentLogLevel = LogLevel.Verbose;
            }

            // The version check is started and not awaited. UpdateDevices later reads
            // ExistNewVersion and shows the upgrade item once it is true.
            VersionService.CheckForNewVersionAsync();

            // Check for ADB server.
            if (!Process.GetProcessesByName("adb").Any())
            {
                // Reached only when no process named adb is running. Any running adb counts as the
                // server, whatever its location. An installed ADB is preferred over extracting the
                // embedded files to the temp folder.
                string adb = null;
                if (File.Exists(AdbFileName))
                {
                    adb = AdbFileName;
                }
                else
                {
                    adb = this.LoadExecutable();
                }

                if (adb == null)
                {
                    throw new InvalidOperationException("Unable to connect to ADB server, after start attempt of ADB server.");
                }

                // Start the server locally.
                var si = new ProcessStartInfo(adb, "start-server");
                // Blocks for up to 15 seconds, and the exit code is not checked. Disposing the
                // Process object only releases its handle, so a server that timed out keeps
                // running.
                using (var process = Process.Start(si))
                {
                    if (!process.WaitForExit((int)TimeSpan.FromSeconds(15).TotalMilliseconds))
                    {
                        throw new InvalidOperationException("Start of ADB server exceeded timeout.");
                    }
                }
            }

            // Set after the server check, so every device call made after Initialize uses sync
            // channels.
            this.CommunicationService.UseSyncChannels = true;
        }

        /// <summary>
        /// Gets the file infos of the device depending on the path.
        /// If the path is the root, the devices are returned, otherwise the device features or file infos of a directory.
        /// </summary>
        /// <param name="path">The root path.</param>
        /// <returns>The file infos of the given path.</returns>
        public IEnumerable<NetFileSystemInfo> GetFileSystemInfos(string path)
        {
            // The root lists the whole map: fixed items as files, devices as directories. It is
            // refreshed on every root listing.
            if (IsRootDirectory(path))
            {
                this.UpdateDevices();
                return this.serialNumberToDevice.Select(this.DevicePairToNetSystemInfo);
            }

            // The device lookup is tried up to three times: as cached, after a device refresh, and
            // after trying to connect the top-level name as IP:Port. Trim removes the leading
            // backslash before connecting. If all three fail, a single NoFilesMessage entry is
            // returned, and Execute sends that back to the root when it is opened.
            var serialNumber = this.GetSerialNumber(path);
            DeviceInfo device;
            if (!this.serialNumberToDevice.TryGetValue(serialNumber, out device))
            {
                this.UpdateDevices();
                if (!this.serialNumberToDevice.TryGetValue(serialNumber, out device))
                {
                    // maybe, it is a TCP/IP device
                    this.ConnectDeviceTCPIP(serialNumber.Trim('\\'));
                    this.UpdateDevices();
                    if (!this.serialNumberToDevice.TryGetValue(serialNumber, out device))
                    {
                        return new NetFileSystemInfo[] { new NetFileInfo(this.NoFilesMessage) };
                    }
                }
            }

            // Only Online and Recovery devices are browsed. Any other state is shown as a single
            // file named after the state.
            if (device.State != DeviceState.Online && device.State != DeviceState.Recovery)
            {
                return new NetFileSystemInfo[] { new NetFileInfo(string.Format("Device is {0}", device.State)) };
            }

            var devicePath = this.GetDevicePath(path);
            // The feature directory holds only virtual items. The last two are added only when
            // BusyBoxAvailable is true.
            if (this.IsPartitionPath(devicePath))
            {
                var result = new List<NetFileSystemInfo>();
                result.Add(new NetFileInfo(this.DeviceLogName));
                result.Add(new NetFileInfo(this.BugReportName));
                result.Add(new NetFileInfo(this.KernelLogName));
                result.Add(new NetFileInfo(this.RebootName));
                result.Add(new NetFileInfo(this.ScreenShotName));
                result.Add(new NetFileInfo(this.RebootRecoveryName));
                result.Add(new NetFileInfo(this.RebootBootloaderName));
                result.Add(new NetFileInfo(this.RebootSideloadName));
                result.Add(new NetDirectoryInfo(this.ApplicationsName));
                if (device.BusyBoxAvailable == true)
                {
                    result.Add(new NetFileInfo(this.RebootSafeModeName));
                    result.Add(new NetFileInfo(this.RebootSideloadAutoRebootName));
                }

                return result;
            }

            if (this.IsApplicationsPath(devicePath))
            {
                // Blocks until the application list arrives. Each application becomes a file whose
                // name is the application name.
                var apps = this.DeviceService.GetInstalledApplicationsAsync(device).Result;
                return apps.Select(ApplicationEntryToNetSystemInfo);
            }

            // ContinueWith runs ReadFileEntriesInternal whatever the outcome, so a failed or
            // cancelled listing becomes placeholder entries instead of an exception. Result blocks
            // until it is done.
            var entries = this.FileSystemService.GetFileEntriesStatInternal(device, devicePath, CancellationToken.None).ContinueWith(t => this.ReadFileEntriesInternal(t, device, devicePath)).Result;
            var netSystemInfos = entries.Select(EntryToNetSystemInfo);

            if (device.BusyBoxAvailable == true)
            {
                // Everything under data has size 0, while the directory overview does not have sizes.
                // So we take our previously fetched data and extend it.
                var computedSizes = Interlocked.Exchange(ref this.directorySizes, null);
                if (computedSizes != null)
                {
                    // RootPath is the device path at the time the sizes were computed. Its
                    // trailing slash is removed before the case-insensitive comparison, so
                    // "/sdcard/" matches "/sdcard".
                    if (computedSizes.RootPath.TrimEnd('/').Equals(devicePath, StringComparison.OrdinalIgnoreCase))
                    {
                        var fileSystemInfos = netSystemInfos.ToList();

                        // Enrich all directory entries with the earlier fetched sizes.
                        foreach (NetDirectoryInfo directory in fileSystemInfos.OfType<NetDirectoryInfo>())
                        {
                            long size;
                            // Sizes are keyed by directory name. Directories without a computed
                            // size keep the length they came with.
                            if (computedSizes.Sizes.TryGetValue(directory.Name, out size))
                            {
                                directory.Length = size;
                            }
                        }

                        // The marker entry is protected by IsBadPath, and opening it through
                        // Execute returns to the parent directory.
                        fileSystemInfos.Add(new NetFileInfo(this.RecyleBin) { LastWriteTime = DateTime.Now, UnixPermissions = new UnixFilePermissions(UnixFilePermissionsMode.None) });
                        netSystemInfos = fileSystemInfos;
                    }
                }
            }

            // At the device root the data directory is appended after the real entries.
            if (this.IsNameRootPath(devicePath))
            {
                return netSystemInfos.Concat(new NetFileSystemInfo[] { new NetDirectoryInfo(this.DataDirectoryName) });
            }
            else
            {
                return netSystemInfos;
            }
        }

        /// <summary>
        /// Determines whether the given path is in the application directory.
        /// </summary>
        /// <param name="path">The device path.</param>
        /// <returns>
        /// True, if the path is in the applications directory.
        /// </returns>
        private bool IsApplicationsPath(string path)
        {
            // Prefix match, case-insensitive, so every path below the applications directory
            // counts too.
            return path.StartsWith(this.ApplicationsRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates a directory.
        /// </summary>
        /// <param name="path">The directory path and name.</param>
        /// <returns>True, if successful.</returns>
        public bool CreateDirectory(string path)
        {
            // An unknown device returns false without a log message.
            var serialNumber = this.GetSerialNumber(path);
            DeviceInfo device;
            if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
            {
                var devicePath = this.GetDevicePath(path);
                if (this.IsBadPath(devicePath, path))
                {
                    return false;
                }

                var reply = this.FileSystemService.MakeDirectory(device, devicePath).Result;
                // A directory that already exists counts as created.
                if (reply.IsSuccess || reply.Is(OperationResult.Exists))
                {
                    return true;
                }
                else
                {
                    this.logMessageCallback(LogMessageType.ImportantError, string.Format("Unable to create directory '{0}'. Reason: {1}.", path, reply.Message));
                }
            }

            return false;
        }

        /// <summary>
        /// Removes a directory.
        /// </summary>
        /// <param name="path">The directory path and name.</param>
        /// <returns>True, if successful.</returns>
        public bool RemoveDirectory(string path)
        {
            var serialNumber = this.GetSerialNumber(path);
            DeviceInfo device;
            if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
            {
                var devicePath = this.GetDevicePath(path);
                if (this.IsBadPath(devicePath, path))
                {
                    return false;
                }

                var reply = this.FileSystemService.RemoveDirectory(device, devicePath).Result;
                if (reply.IsSuccess)
                {
                    return true;
                }
                else
                {
                    // Only Failed replies are logged. Any other non-success reply returns false
                    // silently.
                    if (reply.Is(OperationResult.Failed))
                    {
                        this.logMessageCallback(LogMessageType.ImportantError, string.Format("Unable to remove directory '{0}'. Reason: {1}.", path, reply.Message));
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Deletes a file on the device.
        /// </summary>
        /// <param name="path">The file path and name.</param>
        /// <returns>True, if successful.</returns>
        public bool DeleteFile(string path)
        {
            var serialNumber = this.GetSerialNumber(path);
            DeviceInfo device;
            if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
            {
                var devicePath = this.GetDevicePath(path);
                if (this.IsBadPath(devicePath, path))
                {
                    return false;
                }

                var reply = this.FileSystemService.RemoveFile(device, devicePath).Result;
                if (reply.IsSuccess)
                {
                    return true;
                }
                else
                {
                    if (reply.Is(OperationResult.Failed))
                    {
                        this.logMessageCallback(LogMessageType.ImportantError, string.Format("Unable to remove file '{0}'. Reason: {1}.", path, reply.Message));
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Indicates the existence of a file.
        /// </summary>
        /// <param name="path">The file or directory path.</param>
        /// <returns>The existence of a file.</returns>
        public FileExistence Exists(string path)
        {
            var serialNumber = this.GetSerialNumber(path);
            DeviceInfo device;
            if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
            {
                var devicePath = this.GetDevicePath(path);
                if (this.IsBadPath(devicePath, path))
                {
                    // Protected and virtual paths always report Exists.
                    return FileExistence.Exists;
                }

                var reply = this.FileSystemService.Exists(device, devicePath).Result;

                if (reply.Is(OperationResult.Exists))
                {
                    return FileExistence.Exists;
                }

                if (reply.Is(OperationResult.Failed))
                {
                    this.logMessageCallback(LogMessageType.ImportantError, string.Format("Unable to check existence for '{0}'. Reason: {1}.", devicePath, reply.Message));
                }
            }

            // An unknown device, and any reply other than Exists, both give NotExists.
            return FileExistence.NotExists;
        }

        /// <summary>
        /// Copies a local file to the connected Android device.
        /// </summary>
        /// <param name="localPath">The local path.</param>
        /// <param name="remotePath">The remote path.</param>
        /// <param name="fileMode">The file mode of the target file.</param>
        /// <param name="existenceHint">The hint to inform about the existence of the file.</param>
        /// <returns>
        /// The file operation result.
        /// </returns>
        public FileOperationResult PutFile(string localPath, string remotePath, FileMode fileMode = FileMode.CreateNew, FileExistenceHint existenceHint = FileExistenceHint.None)
        {
            // The local file is checked before the device lookup, so a missing file gives
            // LocalFileNotFound even for an unknown device.
            if (!File.Exists(localPath))
            {
                return FileOperationResult.LocalFileNotFound;
            }

            var fileInfo = new FileInfo(localPath);
            var serialNumber = this.GetSerialNumber(remotePath);
            DeviceInfo device;
            if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
            {
                var devicePath = this.GetDevicePath(remotePath);
                if (this.IsBadPath(devicePath, remotePath))
                {
                    // A protected target gives WriteError before any transfer starts.
                    return FileOperationResult.WriteError;
                }

                var cancellationTokenSource = new CancellationTokenSource();
                // The monitor gets the token source and the local file length, which serves as the
                // total for progress.
                var syncMonitor = new FileOperationSyncMonitor(localPath, remotePath, fileInfo.Length, cancellationTokenSource, this.progressCallback);
                var reply = this.SyncService.PushFile(device, localPath, devicePath, cancellationTokenSource.Token, syncMonitor).Result;
                if (!reply.IsSuccess)
                {
                    this.logMessageCallback(LogMessageType.ImportantError, reply.Message);
                }

                // The sync result is converted whether or not the push succeeded. Failures have
                // already been logged above.
                return ConvertToPluginResult(reply.SyncOperationResult);
            }

            // An unknown device gives ReadError.
            return FileOperationResult.ReadError;
        }

        /// <summary>
        /// Copies a remote file to the local file system.
        /// </summary>
        /// <param name="remotePath">The remote path.</param>
        /// <param name="localPath">The local path.</param>
        /// <param name="fileMode">The file mode of the target file.</param>
        /// <param name="remoteFileSystemInfo">The remote file system information.</param>
        /// <param name="deleteOnSuccess">If set to <c>true</c> [delete on success].</param>
        /// <returns>
        /// The file operation result.
        /// </returns>
        public FileOperationResult GetFile(string remotePath, string localPath, FileMode fileMode = FileMode.CreateNew, NetRemoteFileSystemInfo remoteFileSystemInfo = null, bool deleteOnSuccess = false)
        {
            var serialNumber = this.GetSerialNumber(remotePath);
            DeviceInfo device;
            if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
            {
                var devicePath = this.GetDevicePath(remotePath);
                // The virtual feature files are matched by device path prefix and served before
                // the IsBadPath check below. Log, kernel log and bugreport are written as text
                // lines, and a timeout still returns Ok with a placeholder line.
                if (devicePath.StartsWith(DeviceLogPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Waits at most 30 seconds and does not cancel the task on timeout.
                    var result = this.DeviceService.GetLogcatAsync(device, LogcatPriority.Verbose);
                    result.Wait(30000);
                    IEnumerable<string> lines;
                    if (result.IsCompleted)
                    {
                        lines = result.Result;
                    }
                    else
                    {
                        lines = new string[] { "n/a" };
                    }

                    File.WriteAllLines(localPath, lines);
                    return FileOperationResult.Ok;
                }
                else if (devicePath.StartsWith(KernelLogPath, StringComparison.OrdinalIgnoreCase))
                {
                    var result = this.DeviceService.GetKernelLogAsync(device);
                    result.Wait(30000);
                    IEnumerable<string> lines;
                    if (result.IsCompleted)
                    {
                        lines = result.Result;
                    }
                    else
                    {
                        lines = new string[] { "n/a" };
                    }

                    File.WriteAllLines(localPath, lines);
                    return FileOperationResult.Ok;
                }
                else if (devicePath.StartsWith(ScreenShotPath, StringComparison.OrdinalIgnoreCase))
                {
                    var cancellationTokenSource = new CancellationTokenSource();
                    // The total is 0 because the image size is not known before capture.
                    var syncMonitor = new FileOperationSyncMonitor(devicePath, localPath, 0L, cancellationTokenSource, this.progressCallback);
                    var result = this.DeviceService.CaptureScreenAsync(device, cancellationTokenSource.Token, syncMonitor);
                    // Waits at most 60 seconds. A timeout or a failed capture shows a message and
                    // returns ReadError.
                    result.Wait(60000);
                    if (result.IsCompleted && result.Result.IsSuccess)
                    {
                        this.SaveRawImage(localPath, result.Result);
                        return FileOperationResult.Ok;
                    }
                    else
                    {
                        var response = string.Empty;
                        this.requestCallback(RequestType.MessageOk, "TotalAndDroid", "Failed to get image form device. Please retry.", ref response, 10);
                        return FileOperationResult.ReadError;
                    }
                }
                else if (devicePath.StartsWith(BugReportPath, StringComparison.OrdinalIgnoreCase))
                {
                    var result = this.DeviceService.GetBugreportAsync(device);
                    result.Wait(60000);
                    IEnumerable<string> lines;
                    if (result.IsCompleted)
                    {
                        lines = result.Result;
                    }
                    else
                    {
                        lines = new string[] { "Operation not available." };
                    }

                    File.WriteAllLines(localPath, lines);
                    return FileOperationResult.Ok;
                }
                else if (remotePath.StartsWith(@"\" + this.UpgradeItem, StringComparison.OrdinalIgnoreCase))
                {
                    File.WriteAllText(localPath, string.Concat("New release:", this.VersionService.NewVersion, Environment.NewLine, this.VersionService.NewVersionDescriptions));
                    return FileOperationResult.Ok;
                }

                if (this.IsBadPath(devicePath, remotePath))
                {
                    return FileOperationResult.WriteError;
                }

                // The entry is read before the pull so its date can be applied to the local copy
                // afterwards.
                var fileEntry = this.FileSystemService.GetFileEntryAsync(device, devicePath).Result;

                // Determine the file entry to initialize the creation date for the Windows file, no matter whether the copy was successful.
                var cancellationTokenSource2 = new CancellationTokenSource();
                // The expected length comes from the host's remote info when given, otherwise 0.
                var syncMonitor2 = new FileOperationSyncMonitor(remotePath, localPath, remoteFileSystemInfo != null ? remoteFileSystemInfo.Length : 0L, cancellationTokenSource2, this.progressCallback);
                var reply = this.SyncService.PullFile(device, devicePath, localPath, cancellationTokenSource2.Token, syncMonitor2).Result;
                // The date is set only after a successful pull. An IOException is logged and the
                // copy still counts as successful.
                if (reply.IsSuccess && fileEntry != null)
                {
                    try
                    {
                        File.SetLastWriteTime(localPath, fileEntry.Date);
                    }
                    catch (IOException exception)
                    {
                        this.Logger.LogException(LogLevel.Error, exception);
                    }
                }

                // A failed pull deletes any partial local file. If the delete fails, that is only
                // logged.
                if (!reply.IsSuccess)
                {
                    this.logMessageCallback(LogMessageType.ImportantError, reply.Message);
                    try
                    {
                        if (File.Exists(localPath))
                        {
                            File.Delete(localPath);
                        }
                    }
                    catch (Exception exception)
                    {
                        this.logMessageCallback(LogMessageType.ImportantError, string.Format("Unable to remove file '{0}'. Reason: {1}.", localPath, exception.ToString()));
                    }
                }

                var operationResult = this.ConvertToPluginResult(reply.SyncOperationResult);

                // deleteOnSuccess removes the device file only after a successful copy. If that
                // removal fails, the result is ReadError although the local copy stays.
                if (deleteOnSuccess && operationResult == FileOperationResult.Ok)
                {
                    var removeResult = this.FileSystemService.RemoveFile(device, devicePath).Result;
                    if (removeResult.Is(OperationResult.Failed))
                    {
                        this.logMessageCallback(LogMessageType.ImportantError, string.Format("Unable to remove file. Reason: {0} .", removeResult.Message));
                        return FileOperationResult.ReadError;
                    }
                }

                return operationResult;
            }

            return FileOperationResult.ReadError;
        }

        /// <summary>
        /// Saves the raw image.
        /// </summary>
        /// <param name="localPath">The local Windows path.</param>
        /// <param name="reply">The device reply.</param>
        private void SaveRawImage(string localPath, DeviceImageReply reply)
        {
            // A failed reply writes no file.
            if (!reply.IsSuccess)
            {
                return;
            }

            var image = new Bitmap((int)reply.Width, (int)reply.Height, PixelFormat.Format32bppArgb);
            try
            {
                // 32 bits per pixel needs no row padding, so the stride is Width * 4 and the pixel
                // array can be copied row after row.
                var data = image.LockBits(
                    new Rectangle(0, 0, image.Width, image.Height),
                    ImageLockMode.WriteOnly,
                    image.PixelFormat);

                // RGB565 pixels of the device, widened to ARGB.
                var pixels = new int[reply.Image.Length / 2];
                // Two bytes per pixel, so the pixel count comes from the byte length. The buffer
                // is expected to hold Width * Height * 2 bytes.
                for (var i = 0; i < pixels.Length; i++)
                {
                    // The low byte comes first, so bytes 0x00, 0xF8 give p = 0xF800.
                    var p = reply.Image[2 * i] | (reply.Image[(2 * i) + 1] << 8);
                    // Alpha is forced to 0xFF. Each 5-bit or 6-bit channel is scaled to 0..255: p
                    // = 0xF800 gives red 31 * 255 / 31 = 255 with green and blue 0, that is
                    // 0xFFFF0000. A green value of 32 gives 32 * 255 / 63 = 129.
                    pixels[i] = unchecked((int)0xFF000000) | (((p >> 11) * 255 / 31) << 16) | ((((p >> 5) & 63) * 255 / 63) << 8) | ((p & 31) * 255 / 31);
                }

                Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
                image.UnlockBits(data);
                image.Save(localPath);
            }
            finally
            {
                // The bitmap is disposed in finally, also when locking or saving throws.
                image.Dispose();
            }
        }

        /// <summary>
        /// Moves a file from a source path to a target path.
        /// </summary>
        /// <param name="sourcePath">The source path and file name.</param>
        /// <param name="targetPath">The target path and file name.</param>
        /// <param name="fileMode">The file mode of the target file.</param>
        /// <param name="remoteFileSystemInfo">The remote file system information.</param>
        /// <returns>
        /// The file operation result.
        /// </returns>
        public FileOperationResult Move(string sourcePath, string targetPath, FileMode fileMode = FileMode.CreateNew, NetRemoteFileSystemInfo remoteFileSystemInfo = null)
        {
            var sourceSerialNumber = this.GetSerialNumber(sourcePath);
            DeviceInfo sourceDevice;
            if (this.serialNumberToDevice.TryGetValue(sourceSerialNumber, out sourceDevice))
            {
                // When both paths are a device root ("\NAME" or "\NAME\"), this is a rename of the
                // device entry itself, not a file move. The new name is stored per DeviceId and
                // applied by UpdateDevices on later refreshes.
                if (this.IsRenameDevice(sourcePath, targetPath))
                {
                    // Fixed items, empty names and a DeviceId of "-" cannot be renamed.
                    if (this.IsPCRootPath(sourcePath) || this.IsPCRootPath(targetPath) || string.IsNullOrEmpty(targetPath) || string.IsNullOrWhiteSpace(targetPath) || sourceDevice.DeviceId == "-")
                    {
                        return FileOperationResult.NotSupported;
                    }

                    // The setting can be null, for example before any rename was ever stored.
                    if (Properties.Settings.Default.DeviceNames == null)
                    {
                        Properties.Settings.Default.DeviceNames = new System.Collections.Specialized.StringDictionary();
                    }

                    // StringDictionary.Add throws on an existing key, so the old name is removed
                    // first.
                    if (Properties.Settings.Default.DeviceNames.ContainsKey(sourceDevice.DeviceId))
                    {
                        Properties.Settings.Default.DeviceNames.Remove(sourceDevice.DeviceId);
                    }

                    // The target path is stored with its leading backslash, because UpdateDevices
                    // uses the value directly as the map key.
                    Properties.Settings.Default.DeviceNames.Add(sourceDevice.DeviceId, targetPath);

                    this.SaveSettings();

                    // The map is updated at once, so the new name resolves before the next device
                    // refresh.
                    this.serialNumberToDevice.Remove(sourcePath);
                    this.serialNumberToDevice[targetPath] = sourceDevice;
                    return FileOperationResult.Ok;
                }

                var targetSerialNumber = this.GetSerialNumber(targetPath);
                DeviceInfo targetDevice;
                // Between two known devices the file goes through a local temp file. The source is
                // deleted only after both the pull and the push returned Ok.
                if (!sourceSerialNumber.Equals(targetSerialNumber, StringComparison.OrdinalIgnoreCase) && this.serialNumberToDevice.TryGetValue(targetSerialNumber, out targetDevice))
                {
                    // GetTempFileName creates an empty file, which is why GetFile is called with
                    // FileMode.Create.
                    var tempFile = Path.GetTempFileName();
                    var result = this.GetFile(sourcePath, tempFile, FileMode.Create, remoteFileSystemInfo);
                    try
                    {
                        if (result == FileOperationResult.Ok)
                        {
                            result = this.PutFile(tempFile, targetPath, fileMode, FileExistenceHint.None);
                            if (result == FileOperationResult.Ok)
                            {
                                return this.DeleteFile(sourcePath) ? FileOperationResult.Ok : FileOperationResult.ReadError;
                            }
                        }
                    }
                    finally
                    {
                        // The temp file is always removed. Errors while deleting it are ignored,
                        // so they cannot replace the result.
                        try
                        {
                            File.Delete(tempFile);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    return result;
                }

                // A different target that is not in the map means that device is no longer known.
                if (!sourceSerialNumber.Equals(targetSerialNumber, StringComparison.OrdinalIgnoreCase))
                {
                    return FileOperationResult.ReadError; // the target device is gone
                }

                var sourceDevicePath = this.GetDevicePath(sourcePath);
                var targetDevicePath = this.GetDevicePath(targetPath);
                if (this.IsBadPath(sourceDevicePath, sourcePath) || this.IsBadPath(targetDevicePath, targetPath))
                {
                    return FileOperationResult.WriteError;
                }

                // Within one device the move happens on the device itself. Any non-success reply
                // is logged and reported as NotSupported.
                var reply = this.FileSystemService.Move(sourceDevice, sourceDevicePath, targetDevicePath).Result;
                if (!reply.Is(OperationResult.Success))
                {
                    this.logMessageCallback(LogMessageType.ImportantError, string.Format("Unable to move '{0}' to '{1}'. Reason: {2}.", sourceDevicePath, targetDevicePath, reply.Message));
                    return FileOperationResult.NotSupported;
                }

                return FileOperationResult.Ok;
            }

            return FileOperationResult.ReadError;
        }

        /// <summary>
        /// Saves the last settings.
        /// </summary>
        private void SaveSettings()
        {
            // Save errors are logged and not rethrown, so callers go on even though the settings
            // were not stored.
            try
            {
                Properties.Settings.Default.Save();
            }
            catch (Exception e)
            {
                this.logMessageCallback(LogMessageType.ImportantError, "SaveSettings() " + e.ToString());
            }
        }

        /// <summary>
        /// Determines whether the device is being renamed.
        /// </summary>
        /// <param name="sourcePath">The source path.</param>
        /// <param name="targetPath">The target path.</param>
        /// <returns>True, if the device shall be renamed.</returns>
        private bool IsRenameDevice(string sourcePath, string targetPath)
        {
            // GetDevicePath gives "/" for both "\NAME" and "\NAME\", so only top-level names
            // qualify as a rename.
            var sourceDevicePath = this.GetDevicePath(sourcePath);
            var targetDevicePath = this.GetDevicePath(targetPath);

            return this.IsNameRootPath(sourceDevicePath) && this.IsNameRootPath(targetDevicePath);
        }

        /// <summary>
        /// Copies a file from a source path to a target path.
        /// </summary>
        /// <param name="sourcePath">The source path and file name.</param>
        /// <param name="targetPath">The target path and file name.</param>
        /// <param name="fileMode">The file mode of the target file.</param>
        /// <param name="remoteFileSystemInfo">The remote file system information.</param>
        /// <returns>
        /// The file operation result.
        /// </returns>
        public FileOperationResult Copy(string sourcePath, string targetPath, FileMode fileMode, NetRemoteFileSystemInfo remoteFileSystemInfo)
        {
            var sourceSerialNumber = this.GetSerialNumber(sourcePath);
            DeviceInfo sourceDevice;
            if (this.serialNumberToDevice.TryGetValue(sourceSerialNumber, out sourceDevice))
            {
                var targetSerialNumber = this.GetSerialNumber(targetPath);
                DeviceInfo targetDevice;
                // Same cross-device route as Move, but the source is kept. The temp file is always
                // deleted.
                if (!sourceSerialNumber.Equals(targetSerialNumber, StringComparison.OrdinalIgnoreCase) && this.serialNumberToDevice.TryGetValue(targetSerialNumber, out targetDevice))
                {
                    var tempFile = Path.GetTempFileName();
                    var result = this.GetFile(sourcePath, tempFile, FileMode.Create, remoteFileSystemInfo);
                    try
                    {
                        if (result == FileOperationResult.Ok)
                        {
                            return this.PutFile(tempFile, targetPath, fileMode, FileExistenceHint.None);
                        }
                    }
                    finally
                    {
                        try
                        {
                            File.Delete(tempFile);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    return result;
                }

                if (!sourceSerialNumber.Equals(targetSerialNumber, StringComparison.OrdinalIgnoreCase))
                {
                    return FileOperationResult.ReadError; // the target device is gone
                }

                var sourceDevicePath = this.GetDevicePath(sourcePath);
                var targetDevicePath = this.GetDevicePath(targetPath);
                if (this.IsBadPath(sourceDevicePath, sourcePath) || this.IsBadPath(targetDevicePath, targetPath))
                {
                    return FileOperationResult.WriteError;
                }

                // Within one device the copy happens on the device. Any non-success reply is
                // logged and reported as NotSupported.
                var reply = this.FileSystemService.Copy(sourceDevice, sourceDevicePath, targetDevicePath).Result;
                if (!reply.Is(OperationResult.Success))
                {
                    this.logMessageCallback(LogMessageType.ImportantError, string.Format("Unable to copy '{0}' to '{1}'. Reason: {2}.", sourceDevicePath, targetDevicePath, reply.Message));
                    return FileOperationResult.NotSupported;
                }

                return FileOperationResult.Ok;
            }

            return FileOperationResult.ReadError;
        }

        /// <summary>
        /// Executes a command of a device, e.g. reboot, chmod a file or a custom shell command.
        /// </summary>
        /// <param name="path">The path to the file or directory.</param>
        /// <param name="executionVerb">The execution command.</param>
        /// <param name="args">The arguments to the command.</param>
        /// <param name="owner">The execution owner, like dialog window reference.</param>
        /// <returns>
        /// The execution result.
        /// </returns>
        public ExecutionResult Execute(ref string path, ExecutionVerbs executionVerb, string args, IntPtr owner = default(IntPtr))
        {
            // An empty path is left to the host.
            if (string.IsNullOrEmpty(path))
            {
                return ExecutionResult.ExecuteLocally;
            }

            // The order of the checks below matters. Top-level items are tested on the full path,
            // device items on the device path. Where a branch sets path and returns SymbolicLink,
            // the host goes to that path next, and "\" is the device list.
            var devicePath = this.GetDevicePath(path);

            if (executionVerb == ExecutionVerbs.Open && this.IsPCRootPath(path))
            {
                // The prompt is prefilled with the last IP:Port. ConnectDeviceTCPIP stores the new
                // value after a successful connect.
                var lastIPPort = Properties.Settings.Default.LastUsedIPPort;
                if (this.requestCallback(RequestType.Other, "TotalAndDroid", "IP:Port to TCP/IP device:", ref lastIPPort, 48))
                {
                    this.ConnectDeviceTCPIP(lastIPPort);
                }

                // The host returns to the device list whether the connect was confirmed, cancelled
                // or failed.
                path = @"\";
                return ExecutionResult.SymbolicLink;
            }

            // The delete menu command must be tested before the general Quote case below, which
            // would otherwise run it as a shell command.
            if (executionVerb == ExecutionVerbs.Quote && args.Equals(this.DeleteMenuCommand, StringComparison.OrdinalIgnoreCase))
            {
                path = this.ShowQuerySelectItemDialog(owner, path);
                return ExecutionResult.SymbolicLink;
            }

            // Any other Quote text runs as a shell command in the current device directory, but
            // never at the root or on a protected path.
            if (executionVerb == ExecutionVerbs.Quote && !IsRootDirectory(path) && !this.IsBadPath(devicePath, path))
            {
                this.ExecuteCustomShellCommand(path, args);
                return ExecutionResult.Ok;
            }

            if (executionVerb == ExecutionVerbs.Open && this.IsUpgradePath(path))
            {
                this.VersionService.DownloadNewVersion();
                path = @"\";
                return ExecutionResult.SymbolicLink;
            }

            // The install check is on the full path's suffix. It is tested before the applications
            // check, so it runs first for a path that matches both.
            if (executionVerb == ExecutionVerbs.Open && this.IsInstallAppPath(path))
            {
                this.InstallApplication(path, owner);
                // Goes to the parent folder: "\abc\sdcard\x" becomes "\abc\sdcard". Separators are
                // swapped around GetDirectoryName so the same works where the platform separator
                // differs.
                path = Path.GetDirectoryName(path.Replace('\\', Path.DirectorySeparatorChar)).Replace(Path.DirectorySeparatorChar, '\\');
                return ExecutionResult.SymbolicLink;
            }

            // Opening any entry within the applications directory asks to uninstall it.
            if (executionVerb == ExecutionVerbs.Open && this.IsApplicationsPath(devicePath))
            {
                this.UninstallApplication(path, owner);
                path = Path.GetDirectoryName(path.Replace('\\', Path.DirectorySeparatorChar)).Replace(Path.DirectorySeparatorChar, '\\');
                return ExecutionResult.SymbolicLink;
            }

            if (executionVerb == ExecutionVerbs.Open && this.IsNoFilesPath(devicePath))
            {
                path = @"\";
                return ExecutionResult.SymbolicLink;
            }

            if (executionVerb == ExecutionVerbs.Open && this.IsRecycleBin(devicePath))
            {
                path = Path.GetDirectoryName(path.Replace('\\', Path.DirectorySeparatorChar)).Replace(Path.DirectorySeparatorChar, '\\');
                return ExecutionResult.SymbolicLink;
            }

            // The reboot items all follow the same pattern. After a yes, the reboot is started
            // without waiting and the host returns to the device list, also when the device is no
            // longer in the map. After a no, the host stays where it is.
            if (executionVerb == ExecutionVerbs.Open && this.IsRebootPath(devicePath))
            {
                var serialNumber = this.GetSerialNumber(path);
                var response = string.Empty;
                var confirmed = this.requestCallback(RequestType.MessageYesNo, "TotalAndDroid", string.Format("Reboot {0}?", serialNumber), ref response, 400);
                if (confirmed)
                {
                    DeviceInfo device;
                    if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
                    {
                        this.DeviceService.RebootAsync(device, RebootOption.None);
                    }

                    path = @"\";
                    return ExecutionResult.SymbolicLink;
                }

                return ExecutionResult.Ok;
            }

            if (executionVerb == ExecutionVerbs.Open && this.IsRebootSafeModePath(devicePath))
            {
                var serialNumber = this.GetSerialNumber(path);
                var response = string.Empty;
                var confirmed = this.requestCallback(RequestType.MessageYesNo, "TotalAndDroid", string.Format("Reboot safe mode '{0}'?", serialNumber), ref response, 400);
                if (confirmed)
                {
                    DeviceInfo device;
                    if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
                    {
                        this.DeviceService.RebootAsync(device, RebootOption.SafeMode);
                    }

                    path = @"\";
                    return ExecutionResult.SymbolicLink;
                }

                return ExecutionResult.Ok;
            }

            if (executionVerb == ExecutionVerbs.Open && this.IsRebootRecoveryPath(devicePath))
            {
                var serialNumber = this.GetSerialNumber(path);
                var response = string.Empty;
                var confirmed = this.requestCallback(RequestType.MessageYesNo, "TotalAndDroid", string.Format("Reboot into recovery '{0}'?", serialNumber), ref response, 400);
                if (confirmed)
                {
                    DeviceInfo device;
                    if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
                    {
                        this.DeviceService.RebootAsync(device, RebootOption.Recovery);
                    }

                    path = @"\";
                    return ExecutionResult.SymbolicLink;
                }

                return ExecutionResult.Ok;
            }

            if (executionVerb == ExecutionVerbs.Open && this.IsRebootSideloadPath(devicePath))
            {
                var serialNumber = this.GetSerialNumber(path);
                var response = string.Empty;
                var confirmed = this.requestCallback(RequestType.MessageYesNo, "TotalAndDroid", string.Format("Reboot sideload '{0}'?", serialNumber), ref response, 400);
                if (confirmed)
                {
                    DeviceInfo device;
                    if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
                    {
                        this.DeviceService.RebootAsync(device, RebootOption.Sideload);
                    }

                    path = @"\";
                    return ExecutionResult.SymbolicLink;
                }

                return ExecutionResult.Ok;
            }

            if (executionVerb == ExecutionVerbs.Open && this.IsRebootSideloadAutoRebootPath(devicePath))
            {
                var serialNumber = this.GetSerialNumber(path);
                var response = string.Empty;
                var confirmed = this.requestCallback(RequestType.MessageYesNo, "TotalAndDroid", string.Format("Reboot sideload auto reboot '{0}'?", serialNumber), ref response, 400);
                if (confirmed)
                {
                    DeviceInfo device;
                    if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
                    {
                        this.DeviceService.RebootAsync(device, RebootOption.SideloadAutoReboot);
                    }

                    path = @"\";
                    return ExecutionResult.SymbolicLink;
                }

                return ExecutionResult.Ok;
            }

            if (executionVerb == ExecutionVerbs.Open && this.IsRebootBootloaderPath(devicePath))
            {
                var serialNumber = this.GetSerialNumber(path);
                var response = string.Empty;
                var confirmed = this.requestCallback(RequestType.MessageYesNo, "TotalAndDroid", string.Format("Reboot into bootloader '{0}'?", serialNumber), ref response, 400);
                if (confirmed)
                {
                    DeviceInfo device;
                    if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
                    {
                        this.DeviceService.RebootAsync(device, RebootOption.Bootloader);
                    }

                    path = @"\";
                    return ExecutionResult.SymbolicLink;
                }

                return ExecutionResult.Ok;
            }

            // && binds tighter than ||, so this reads as Properties on the root, or Open on the
            // options item.
            if (executionVerb == ExecutionVerbs.Properties && IsRootDirectory(path) || executionVerb == ExecutionVerbs.Open && this.IsOptionsPath(path))
            {
                this.ShowOptions(owner);
                path = @"\";
                return ExecutionResult.SymbolicLink;
            }

            // The mode text in args is passed to the device as given. An unknown device falls
            // through to ExecuteLocally.
            if (executionVerb == ExecutionVerbs.Chmod)
            {
                var serialNumber = this.GetSerialNumber(path);
                DeviceInfo device;
                if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
                {
                    if (this.IsBadPath(devicePath, path))
                    {
                        return ExecutionResult.Ok;
                    }

                    var result = this.FileSystemService.Chmod(device, devicePath, args).Result;
                    if (result.OperationResult == OperationResult.Success)
                    {
                        return ExecutionResult.Ok;
                    }
                    else
                    {
                        return ExecutionResult.Error;
                    }
                }
            }

            return ExecutionResult.ExecuteLocally;
        }

        /// <summary>
        /// Executes a custom shell command on a device.
        /// </summary>
        /// <param name="path">The directory in which the command is executed.</param>
        /// <param name="shellCommand">The command to execute.</param>
        private void ExecuteCustomShellCommand(string path, string shellCommand)
        {
            var serialNumber = this.GetSerialNumber(path);
            DeviceInfo device;
            if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
            {
                var devicePath = this.GetDevicePath(path);
                // The directory is wrapped in single quotes for the device shell, and each '
                // becomes '\'': /a'b becomes '/a'\''b'. The command itself is appended as typed.
                var quotedDevicePath = "'" + devicePath.Replace("'", "'\\''") + "'";
                var command = string.Format("cd {0}; {1}", quotedDevicePath, shellCommand);
                var result = this.DeviceService.ExecuteCustomShellCommandAsync(device, command);

                // Waits at most 60 seconds and does not cancel the task. On success each output
                // line goes to the log at Verbose level.
                if (!result.Wait(60000))
                {
                    this.Logger.LogMessage(LogLevel.Error, string.Format("Operation '{0}' exceeded timeout of 60 seconds.", shellCommand));
                    return;
                }

                var lines = result.Result;
                foreach (var line in lines)
                {
                    this.Logger.LogMessage(LogLevel.Verbose, line);
                }
            }
        }

        /// <summary>
        /// Determines whether the given path is the options item.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>
        /// True, if the path is the options item.
        /// </returns>
        private bool IsOptionsPath(string path)
        {
            return path.StartsWith(@"\" + this.OptionsItem, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines whether the given path is the no files item.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>
        /// True, if the path is the no files item.
        /// </returns>
        private bool IsNoFilesPath(string path)
        {
            // Suffix match, so any path ending in the message text counts.
            return path.EndsWith(this.NoFilesMessage, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines whether the given path is the item added after computing directory sizes.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>
        /// True, if the path is that item.
        /// </returns>
        private bool IsRecycleBin(string path)
        {
            return path.EndsWith(this.RecyleBin, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shows the delete menu for the current device directory and waits for its completion.
        /// </summary>
        /// <param name="window">The dialog window.</param>
        /// <param name="path">The device service path.</param>
        /// <returns>The path to show afterwards.</returns>
        private string ShowQuerySelectItemDialog(IntPtr window, string path)
        {
            // stop and response are written by the dialog callbacks and read by the polling loop
            // below. Every branch of every callback must set stop, in a finally where it does
            // work, or the loop never ends.
            var stop = false;
            string response = null;
            var serialNumber = this.GetSerialNumber(path);
            DeviceInfo device;
            if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
            {
                var devicePath = this.GetDevicePath(path);
                if (this.IsBadPath(devicePath, path))
                {
                    // A protected path shows a message and returns at once, without offering the
                    // menu.
                    this.InteractionService.ShowMessage(window, "TotalAndDroid", "Cannot change the name of this device.", null);
                    stop = true;
                    this.InteractionService.ConfirmOperation(window, path, InteractiveOperation.None);
                    return path;
                }

                this.InteractionService.GetSelectedFiles(filesSelected =>
                    {
                        // Lazy sequence: it is evaluated by Any below and again when the files are
                        // deleted.
                        var selection = this.FilterFileSelection(serialNumber, filesSelected, path);
                        var choices = new List<string>();

                        // Compute Device Size is offered only when BusyBoxAvailable is true, and
                        // delete of files only with a non-empty selection.
                        if (device.BusyBoxAvailable == true)
                        {
                            choices.Add("Compute Device Size");
                        }

                        choices.Add("Delete Devices Model");
                        if (selection.Any())
                        {
                            choices.Add("Delete File(s) (Typo Correction)");
                        }

                        this.InteractionService.ShowContextActionsAndContinuewWith(
                            window,
                            (selectedAction) =>
                                {
                                    // A null action means the menu was closed without a choice.
                                    if (selectedAction == null)
                                    {
                                        stop = true;
                                        this.InteractionService.ConfirmOperation(window, path, InteractiveOperation.None);
                                        return;
                                    }

                                    // The comparisons must match the choice texts added above
                                    // exactly.
                                    if (selectedAction.Equals("Compute Device Size"))
                                    {
                                        try
                                        {
                                            this.ComputeSizeOnDevice(window, path);
                                        }
                                        finally
                                        {
                                            stop = true;
                                            this.InteractionService.ConfirmOperation(window, path, InteractiveOperation.DeleteFiles);
                                        }
                                    }
                                    else if (selectedAction.Equals("Delete Devices Model"))
                                    {
                                        this.InteractionService.ShowConfirmationMessageAndContinuewWith(
                                            window,
                                            "TotalAndDroid",
                                            "Remember model",
                                            string.Format("Remember '{0}' used for a device?", devicePath),
                                            (confirmedMessageBox) =>
                                            {
                                                try
                                                {
                                                    if (confirmedMessageBox)
                                                    {
                                                        var progressOptions = new ProgressOptions
                                                        {
                                                            Title = "TotalAndDroid",
                                                            Message = ResourceStrings.DecodeString(-1359600700),
                                                            CancelToken = new CancellationTokenSource(),
                                                            Cancelable = false
                                                        };
                                                        this.InteractionService.ShowProgress(window, progressOptions, true);
                                                        try
                                                        {
                                                            // Runs synchronously inside the callback, while the
                                                            // polling loop in the calling thread keeps waiting.
                                                            var reply = this.RemoveDevicesModelEnumeratedAsync(window, path);
                                                            if (reply.OperationResult == OperationResult.Success)
                                                            {
                                                                response = ResourceStrings.DecodeString(-1359600851);
                                                            }
                                                            else
                                                            {
                                                                response = string.Format(ResourceStrings.DecodeString(-1359600884), devicePath, reply.Message);
                                                            }

                                                            progressOptions.Id++;
                                                        }
                                                        finally
                                                        {
                                                            // The token is cancelled once the work is over, also
                                                            // when it throws.
                                                            progressOptions.CancelToken.Cancel();
                                                        }
                                                    }
                                                }
                                                finally
                                                {
                                                    // The flag is set in the inner finally, so the loop
                                                    // ends whether or not the message was confirmed.
                                                    stop = true;
                                                    this.InteractionService.ConfirmOperation(window, path, InteractiveOperation.DeleteFiles);
                                                }
                                            });
                                    }
                                    else if (selectedAction.Equals("Delete File(s) (Typo Correction)"))
                                    {
                                        this.InteractionService.ShowConfirmationMessageAndContinuewWith(
                                            window,
                                            "TotalAndDroid",
                                            "Attention! Really delete all selected files?",
                                            string.Format(ResourceStrings.DecodeString(-1359600716), devicePath),
                                            (confirmedMessageBox) =>
                                                {
                                                    try
                                                    {
                                                        if (confirmedMessageBox)
                                                        {
                                                            var progressOptions = new ProgressOptions
                                                            {
                                                                Title = "TotalAndDroid",
                                                                Message = "Doing recursive file deletions...",
                                                                CancelToken = new CancellationTokenSource(),
                                                                Cancelable = false
                                                            };
                                                            this.InteractionService.ShowProgress(window, progressOptions, true);
                                                            try
                                                            {
                                                                // Deletes each selected file in turn. Any single
                                                                // failure makes the whole reply Failed.
                                                                var reply = this.DeleteAllFilesEnumaretedAsync(window, path, selection);
                                                                if (reply.OperationResult == OperationResult.Success)
                                                                {
                                                                    response = ResourceStrings.DecodeString(-1359601497);
                                                                }
                                                                else
                                                                {
                                                                    response = string.Format(ResourceStrings.DecodeString(-1359601511), devicePath, reply.Message);
                                                                }

                                                                progressOptions.Id++;
                                                            }
                                                            finally
                                                            {
                                                                progressOptions.CancelToken.Cancel();
                                                            }
                                                        }
                                                    }
                                                    finally
                                                    {
                                                        stop = true;
                                                        this.InteractionService.ConfirmOperation(window, path, InteractiveOperation.DeleteSelectedFiles);
                                                    }
                                                });
                                    }
                                },
                            choices.ToArray());
                    });

                // Keeps calling the host while the dialogs are open, and ends only when a callback
                // sets stop.
                while (!stop)
                {
                    var returnedText = string.Empty;
                    this.requestCallback(RequestType.MessageOk, "TotalAndDroid", "Must change operation...", ref returnedText, 100);
                }

                // The result message is shown only after the dialogs have closed.
                if (!string.IsNullOrEmpty(response))
                {
                    var returnedText = string.Empty;
                    this.requestCallback(RequestType.MessageOk, "TotalAndDroid", response, ref returnedText, 100);
                }
            }

            return path;
        }

        /// <summary>
        /// Filters the selection of files.
        /// </summary>
        /// <param name="serialNumber">The serial number of the device.</param>
        /// <param name="selectedFiles">The selected files.</param>
        /// <param name="directoryPath">The current directory path.</param>
        /// <returns>The files of the device only.</returns>
        private IEnumerable<string> FilterFileSelection(string serialNumber, IEnumerable<string> selectedFiles, string directoryPath)
        {
            // Deferred: Select and Where run anew on each enumeration. Paths without the serial
            // number, and paths that GetFullPath rejects, become null and are filtered out.
            var selection = selectedFiles.Select(selectedFile =>
            {
                try
                {
                    if (selectedFile.IndexOf(serialNumber, StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        return null;
                    }

                    return Path.GetFullPath(selectedFile);
                }
                catch (Exception)
                {
                }

                return null;
            }).Where(selectedFile =>
            {
                if (string.IsNullOrEmpty(selectedFile))
                {
                    return false;
                }

                var file = selectedFile.Trim('"').Trim('\\');
                if (string.IsNullOrEmpty(selectedFile))
                {
                    return false;
                }

                // Only files directly inside directoryPath are kept. For directoryPath
                // "\abc\sdcard\", "...\abc\sdcard\x.txt" leaves "x.txt" and is kept, while
                // "...\abc\sdcard\d\x.txt" leaves "d\x.txt" and is dropped.
                var index = file.IndexOf(directoryPath);
                if (index == -1)
                {
                    return false;
                }

                file = file.Remove(0, index + directoryPath.Length);

                return !file.Contains(@"\");
            });
            return selection;
        }

        /// <summary>
        /// Computes the size on device.
        /// </summary>
        /// <param name="window">The dialog window.</param>
        /// <param name="path">The device service path.</param>
        private void ComputeSizeOnDevice(IntPtr window, string path)
        {
            var serialNumber = this.GetSerialNumber(path);
            DeviceInfo device;
            if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
            {
                var devicePath = this.GetDevicePath(path);
                var cancellationTokenSource = new CancellationTokenSource();
                var progressOptions = new ProgressOptions
                {
                    Message = "Capturing the current size...",
                    SubMessage = string.Format("Processing '{0}'", devicePath),
                    Title = "TotalAndDroid",
                    CancelToken = cancellationTokenSource
                };

                this.InteractionService.ShowProgress(window, progressOptions, true);

                // Sizes are keyed by the entry name in the current directory. They are stored for
                // GetFileSystemInfos only if the whole loop finishes without cancellation.
                DirectorySizes computedSizes = new DirectorySizes(devicePath);
                try
                {
                    // This seems faster than obtaining size reply.
                    var entryList = this.FileSystemService.GetFileEntriesStatInternal(device, devicePath, cancellationTokenSource.Token).Result.ToList();
                    foreach (var fileEntry in entryList.Where(IsDirectory))
                    {
                        var directoryPath = AdbByClr.FileSystem.LinuxPath.Combine(devicePath, fileEntry.Name + "/");
                        progressOptions.SubMessage = string.Format("Processing '{0}'", directoryPath);
                        progressOptions.Id++;
                        // Each directory is measured one after another, and the progress text
                        // names the directory being processed.
                        var statTask = this.FileSystemService.GetFileEntrySizeAsync(device, directoryPath, cancellationTokenSource.Token);
                        // Wait with the token throws OperationCanceledException when the user
                        // cancels. That exception is caught below, and no sizes are kept.
                        statTask.Wait(cancellationTokenSource.Token);
                        if (!cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            if (statTask.Result.IsSuccess)
                            {
                                computedSizes.Add(fileEntry.Name, statTask.Result.Size);
                            }
                            else
                            {
                                // A directory whose size could not be read is recorded as 0.
                                computedSizes.Add(fileEntry.Name, 0L);
                            }
                        }

                        cancellationTokenSource.Token.ThrowIfCancellationRequested();
                    }

                    // The next listing of the same directory takes and clears these sizes.
                    this.directorySizes = computedSizes;
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    progressOptions.CancelToken.Cancel();
                }
            }
        }

        /// <summary>
        /// Deletes all selected files.
        /// </summary>
        /// <param name="window">The window.</param>
        /// <param name="path">The path.</param>
        /// <param name="selectedFiles">The selected files.</param>
        /// <returns>The reply.</returns>
        private OperationReply DeleteAllFilesEnumaretedAsync(IntPtr window, string path, IEnumerable<string> selectedFiles)
        {
            var serialNumber = this.GetSerialNumber(path);
            DeviceInfo device;
            var dirPath = this.GetDevicePath(path);
            if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
            {
                var succeedAll = true;
                foreach (var selection in selectedFiles)
                {
                    // Cuts everything up to the leading backslash of path, then maps the rest to a
                    // device path. For "C:\abc\sdcard\x.txt" and path "\abc\sdcard\", IndexOf
                    // gives 2, three characters go, and "abc\sdcard\x.txt" becomes
                    // "/sdcard/x.txt".
                    var entryPath = selection.Remove(0, selection.IndexOf(path) + 1);
                    entryPath = this.GetDevicePath(entryPath);
                    var reply = this.FileSystemService.RemoveFile(device, entryPath).Result;
                    if (!reply.IsSuccess)
                    {
                        succeedAll = false;
                    }
                }

                if (succeedAll)
                {
                    return OperationResult.Success;
                }
                else
                {
                    return new OperationReply(OperationResult.Failed, string.Format(@"Deleting of file '{0}'...", dirPath));
                }
            }
            else
            {
                return new OperationReply(OperationResult.NotFound, "Device not found.");
            }
        }

        /// <summary>
        /// Deletes the devices model.
        /// </summary>
        /// <param name="window">The window.</param>
        /// <param name="path">The path.</param>
        /// <returns>The reply of the operation.</returns>
        private OperationReply RemoveDevicesModelEnumeratedAsync(IntPtr window, string path)
        {
            // Blocks until RemoveAllFileEntries finishes for the current directory. An unknown
            // device gives NotFound.
            var serialNumber = this.GetSerialNumber(path);
            DeviceInfo device;
            if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
            {
                var devicePath = this.GetDevicePath(path);
                var result = this.FileSystemService.RemoveAllFileEntries(device, devicePath).Result;

                return result;
            }
            else
            {
                return new OperationReply(OperationResult.NotFound, "Device not found.");
            }
        }

        /// <summary>
        /// Determines whether the given path is the reboot item.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns>True, if the path is the reboot item.</returns>
        private bool IsRebootPath(string path)
        {
            return path.Equals(this.RebootPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines whether the given path is the reboot recovery item.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns>True, if the path is the reboot recovery item.</returns>
        private bool IsRebootRecoveryPath(string path)
        {
            return path.Equals(this.RebootRecoveryPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines whether the given path is the reboot bootloader item.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns>True, if the path is the reboot bootloader item.</returns>
        private bool IsRebootBootloaderPath(string path)
        {
            return path.Equals(this.RebootBootloaderPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines whether the given path is the reboot sideload item.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns>True, if the path is the reboot sideload item.</returns>
        private bool IsRebootSideloadPath(string path)
        {
            return path.Equals(this.RebootSideloadPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines whether the given path is the reboot sideload auto reboot item.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns>True, if the path is the reboot sideload auto reboot item.</returns>
        private bool IsRebootSideloadAutoRebootPath(string path)
        {
            return path.Equals(this.RebootSideloadAutoRebootPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines whether the given path is the reboot safe mode item.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns>True, if the path is the reboot safe mode item.</returns>
        private bool IsRebootSafeModePath(string path)
        {
            return path.Equals(this.RebootSafeModePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shows the plug-in options and waits until they are closed.
        /// </summary>
        /// <param name="owner">The dialog window.</param>
        private void ShowOptions(IntPtr owner)
        {
            // OnOptionsChosen clears isWaiting in its finally, which ends the polling loop below.
            var context = new OptionsContext();
            context.owner = owner;
            context.service = this;
            context.isWaiting = true;
            this.InteractionService.ShowOptionsAndContinuewWith(context.owner, context.OnOptionsChosen);
            // Keeps calling the host while the options dialog is open.
            while (context.isWaiting)
            {
                var response = string.Empty;
                this.requestCallback(RequestType.MessageOk, "TotalAndDroid", ResourceStrings.DecodeString(-1359597881), ref response, 100);
            }
        }

        /// <summary>
        /// Uninstalls the application of the given path after confirmation.
        /// </summary>
        /// <param name="path">The application path.</param>
        /// <param name="owner">The dialog window.</param>
        private void UninstallApplication(string path, IntPtr owner)
        {
            // Captured by the callback. It is cleared in finally, so the loop ends on no, on an
            // unknown device and on errors as well.
            var isWaiting = true;
            string resultMessage = null;
            this.InteractionService.ShowConfirmationMessageAndContinuewWith(
                owner,
                "TotalAndDroid",
                ResourceStrings.DecodeString(-1359598042),
                string.Format(ResourceStrings.DecodeString(-1359598078), Path.GetFileName(path.Replace('\\', Path.DirectorySeparatorChar))),
                confirmed =>
                {
                    try
                    {
                        if (confirmed)
                        {
                            var serialNumber = this.GetSerialNumber(path);
                            DeviceInfo device;
                            if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
                            {
                                var progressOptions = new ProgressOptions
                                {
                                    Title = "TotalAndDroid",
                                    Message = ResourceStrings.DecodeString(-1359601630),
                                    CancelToken = new CancellationTokenSource(),
                                    Cancelable = false
                                };
                                this.InteractionService.ShowProgress(owner, progressOptions, true);
                                try
                                {
                                    // The last segment of the device path is passed as the
                                    // application name.
                                    var applicationName = this.GetDevicePath(path);
                                    applicationName = Path.GetFileName(applicationName);
                                    var reply = this.DeviceService.UninstallApplicationAsync(device, applicationName).Result;
                                    if (reply.IsSuccess)
                                    {
                                        resultMessage = string.Format(ResourceStrings.DecodeString(-1359601661), Environment.NewLine, Path.GetFileName(path.Replace('\\', Path.DirectorySeparatorChar)));
                                    }
                                    else
                                    {
                                        resultMessage = string.Format(ResourceStrings.DecodeString(-1359601539), Environment.NewLine, Path.GetFileName(path.Replace('\\', Path.DirectorySeparatorChar)));
                                    }
                                }
                                finally
                                {
                                    progressOptions.CancelToken.Cancel();
                                }
                            }
                        }
                    }
                    finally
                    {
                        isWaiting = false;
                        this.InteractionService.ConfirmOperation(owner, path, InteractiveOperation.None);
                    }
                });

            // Keeps calling the host until the confirmation callback has finished.
            while (isWaiting)
            {
                var response = string.Empty;
                this.requestCallback(RequestType.MessageOk, "TotalAndDroid", ResourceStrings.DecodeString(-1359597966), ref response, 100);
            }

            if (!string.IsNullOrEmpty(resultMessage))
            {
                var response = string.Empty;
                this.requestCallback(RequestType.MessageOk, "TotalAndDroid", resultMessage, ref response, 100);
            }
        }

        /// <summary>
        /// Determines whether the specified path is owned by this service and must not be changed.
        /// </summary>
        /// <param name="devicePath">The device path.</param>
        /// <param name="path">The original path.</param>
        /// <returns>True, if the path is bad.</returns>
        private bool IsBadPath(string devicePath, string path)
        {
            // Protected paths: the fixed top-level items, the feature directory and everything
            // below it, and the placeholder and marker entries. File operations refuse these.
            if (this.IsPCRootPath(path) || this.IsOptionsPath(path))
            {
                return true;
            }

            if (this.IsUpgradePath(path) || devicePath.StartsWith(this.PartitionsRoot) || devicePath.EndsWith(this.NoFilesMessage))
            {
                return true;
            }

            return devicePath.EndsWith(this.RecyleBin);
        }

        /// <summary>
        /// Installs the application file of the given path with the chosen options.
        /// </summary>
        /// <param name="path">The application file path.</param>
        /// <param name="owner">The dialog window.</param>
        private void InstallApplication(string path, IntPtr owner)
        {
            var isWaiting = true;
            string resultMessage = null;
            var serialNumber = this.GetSerialNumber(path);
            DeviceInfo device;
            if (this.serialNumberToDevice.TryGetValue(serialNumber, out device))
            {
                // The application file is installed from its path on the device. An unknown device
                // does nothing and shows no message.
                var remotePath = this.GetDevicePath(path);
                this.InteractionService.GetInstallationOptionsAndContinueWith(
                    owner,
                    options =>
                    {
                        try
                        {
                            if (options != null)
                            {
                                var progressOptions = new ProgressOptions
                                {
                                    Title = "TotalAndDroid",
                                    Message = ResourceStrings.DecodeString(-1359601238),
                                    CancelToken = new CancellationTokenSource(),
                                    Cancelable = false
                                };
                                this.InteractionService.ShowProgress(owner, progressOptions, true);
                                try
                                {
                                    // Exists gets its own message, apart from success and other
                                    // failures.
                                    var reply = this.DeviceService.InstallApplicationAsync(device, remotePath, options).Result;
                                    if (reply.OperationResult == OperationResult.Success)
                                    {
                                        resultMessage = ResourceStrings.DecodeString(-1359601227);
                                    }
                                    else if (reply.OperationResult == OperationResult.Exists)
                                    {
                                        resultMessage = ResourceStrings.DecodeString(-1359601176);
                                    }
                                    else
                                    {
                                        resultMessage = string.Concat(ResourceStrings.DecodeString(-1359601216), Environment.NewLine, reply.Message);
                                    }

                                    progressOptions.Id++;
                                }
                                finally
                                {
                                    progressOptions.CancelToken.Cancel();
                                }
                            }
                        }
                        finally
                        {
                            // Cleared in finally, so cancelling the options or an error still ends
                            // the loop below.
                            isWaiting = false;
                            this.InteractionService.ConfirmOperation(owner, path, InteractiveOperation.None);
                        }
                    });

                while (isWaiting)
                {
                    var response = string.Empty;
                    var message = ResourceStrings.DecodeString(-1359597651);
                    this.requestCallback(RequestType.MessageOk, "TotalAndDroid", message, ref response, 100);
                }

                if (!string.IsNullOrEmpty(resultMessage))
                {
                    var response = string.Empty;
                    this.requestCallback(RequestType.MessageOk, "TotalAndDroid", resultMessage, ref response, 100);
                }
            }
        }

        /// <summary>
        /// Converts from an instance of SyncOperationResult to FileOperationResult.
        /// </summary>
        /// <param name="result">The operation code.</param>
        /// <returns>The converted operation result.</returns>
        private FileOperationResult ConvertToPluginResult(SyncOperationResult result)
        {
            switch (result)
            {
                case SyncOperationResult.Success:
                    return FileOperationResult.Ok;

                case SyncOperationResult.Exists:
                    return FileOperationResult.Exists;

                case SyncOperationResult.ReadError:
                    return FileOperationResult.ReadError;

                case SyncOperationResult.NotSupported:
                    return FileOperationResult.NotSupported;

                // NotFound maps to LocalFileNotFound. Any value not listed maps to WriteError.
                case SyncOperationResult.NotFound:
                    return FileOperationResult.LocalFileNotFound;

                default:
                    return FileOperationResult.WriteError;
            }
        }

        /// <summary>
        /// Determines whether the given path is the device root.
        /// </summary>
        /// <param name="path">The path to evaluate.</param>
        /// <returns>True, if the path is the root of a '\\SERIAL\' path.</returns>
        private bool IsNameRootPath(string path)
        {
            // GetDevicePath returns "/" for "\NAME" and "\NAME\", so this marks the top level of a
            // device.
            return path.Equals("/");
        }

        /// <summary>
        /// Determines whether the given path is the device feature directory.
        /// </summary>
        /// <param name="path">The path to evaluate.</param>
        /// <returns>True, if the path is the device feature directory.</returns>
        private bool IsPartitionPath(string path)
        {
            return path.Equals(this.PartitionsRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Updates the devices.
        /// </summary>
        private void UpdateDevices()
        {
            var devices = this.GetDevices();
            // A new map is built and swapped in at the end, so readers never see a half-filled
            // map. Entries added by ConnectDeviceTCPIP survive only if the device list reports
            // them again.
            var pathToDevice = new Dictionary<string, DeviceInfo>();
            var serialNumberSet = new HashSet<string>();
            pathToDevice.Add(@"\" + this.PCRoot, new DeviceInfo(this.PCSerialNumber, string.Empty));
            pathToDevice.Add(@"\" + this.OptionsItem, new DeviceInfo(this.PCSerialNumber, string.Empty));

            // The upgrade item appears only after the background version check has found a newer
            // version.
            if (this.VersionService.ExistNewVersion)
            {
                pathToDevice.Add(@"\" + this.UpgradeItem, new DeviceInfo(this.PCSerialNumber, string.Empty));
                this.Logger.LogMessage(LogLevel.Verbose, string.Format("New version available: {0}.", this.VersionService.NewVersion));
                this.Logger.LogMessage(LogLevel.Verbose, this.VersionService.NewVersionDescriptions);
            }

            foreach (var device in devices)
            {
                // device entries are devices serial numbers
                var name = @"\" + device.SerialNumber;

                // A stored name, with its leading backslash, replaces the serial number as the key
                // for that DeviceId.
                if (Properties.Settings.Default.DeviceNames != null)
                {
                    if (Properties.Settings.Default.DeviceNames.ContainsKey(device.DeviceId))
                    {
                        name = Properties.Settings.Default.DeviceNames[device.DeviceId];
                        // Shown only on the first refresh, because the flag is cleared at the end
                        // of this method.
                        if (this.showSerialNumberMessage)
                        {
                            this.logMessageCallback(LogMessageType.ImportantError, string.Format("The serial number '{0}' of device model '{1}' has been renamed to '{2}'.", device.SerialNumber, device.DeviceId, name.Substring(1)));
                        }
                    }
                }

                // A second device with the same serial number is logged and left out.
                if (!serialNumberSet.Add(device.SerialNumber))
                {
                    this.logMessageCallback(LogMessageType.ImportantError, string.Format("The serial number '{0}' of the android device is already taken.", device.SerialNumber));
                }
                else if (pathToDevice.ContainsKey(name))
                {
                    // When a renamed name collides with an existing key, the device falls back to
                    // its serial number as key.
                    this.logMessageCallback(LogMessageType.ImportantError, string.Format("The renamed device model '{0}' of the serial number '{1}' masks an anonymous device of device model '{2}'.", name.Substring(1), device.SerialNumber, device.DeviceId));
                    name = @"\" + device.SerialNumber;
                    pathToDevice.Add(name, device);
                }
                else
                {
                    pathToDevice.Add(name, device);
                }
            }

            this.serialNumberToDevice = pathToDevice;

            this.showSerialNumberMessage = false;
        }

        /// <summary>
        /// Strips the serial number of a path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>The device serial number, e.g. '\012345'.</returns>
        private string GetSerialNumber(string path)
        {
            // The search starts at 1 to skip the leading backslash: "\abc\sdcard" gives "\abc",
            // while "\abc" and "\" come back unchanged. An empty path throws, because the start
            // index 1 is past its end.
            var index = path.IndexOf(@"\", 1);
            if (index != -1)
            {
                return path.Substring(0, index);
            }

            return path;
        }

        /// <summary>
        /// Gets the device path from the Total Commander file system path.
        /// </summary>
        /// <param name="path">The path from Total Commander.</param>
        /// <returns>The path in device file system format.</returns>
        private string GetDevicePath(string path)
        {
            // The top-level name is removed and backslashes become slashes: "\abc\sdcard\x" gives
            // "/sdcard/x", while "\abc" gives "/".
            var serialNumberLength = this.GetSerialNumber(path).Length;
            if (serialNumberLength > 0)
            {
                if (path.Length > serialNumberLength)
                {
                    var result = path.Substring(serialNumberLength);
                    if (!string.IsNullOrEmpty(result))
                    {
                        return result.Replace('\\', AdbByClr.FileSystem.LinuxPath.DirectorySeparatorChar);
                    }
                }
            }

            return "/";
        }

        /// <summary>
        /// Determines whether the path is a root directory.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>True, if the path is the root directory.</returns>
        private static bool IsRootDirectory(string path)
        {
            return path.Equals(@"\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets the connected devices.
        /// </summary>
        /// <returns>The devices, or none if the ADB server fails.</returns>
        private IEnumerable<DeviceInfo> GetDevices()
        {
            try
            {
                // Only AggregateException is caught. It yields no devices, so the root then lists
                // only the fixed items.
                return this.DeviceService.GetDevicesAsync().Result;
            }
            catch (AggregateException exception)
            {
                this.Logger.LogException(LogLevel.Error, exception);
                return Enumerable.Empty<DeviceInfo>();
            }
        }

        /// <summary>
        /// Reads file entries of the specified task.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <param name="device">The device.</param>
        /// <param name="devicePath">The directory on the device.</param>
        /// <returns>The list as result of the read task.</returns>
        private IEnumerable<FileEntry> ReadFileEntriesInternal(Task<IEnumerable<FileEntry>> task, DeviceInfo device, string devicePath)
        {
            // A faulted or cancelled listing gives two placeholder entries. The second is named
            // NoFilesMessage, so IsBadPath protects it and opening it returns to the device list.
            if (task.Status == TaskStatus.RanToCompletion)
            {
                return task.Result;
            }
            else if (task.Status == TaskStatus.Faulted)
            {
                // Treats errors gracefully.
                this.Logger.LogException(LogLevel.Error, task.Exception);
                return new FileEntry[]
                {
                    new FileEntry(device, devicePath, "-n/a-", FileType.File, false) { Permissions = new FilePermissions(FilePermissionsMode.None) },
                    new FileEntry(device, devicePath, this.NoFilesMessage, FileType.File, false) { Permissions = new FilePermissions(FilePermissionsMode.None) }
                };
            }
            else
            {
                this.Logger.LogMessage(LogLevel.Error, string.Format("Read() cannot read the directory '{0}'.", devicePath));
                return new FileEntry[]
                {
                     new FileEntry(device, devicePath, "-n/a-", FileType.File, false) { Permissions = new FilePermissions(FilePermissionsMode.None) },
                     new FileEntry(device, devicePath, this.NoFilesMessage, FileType.File, false) { Permissions = new FilePermissions(FilePermissionsMode.None) }
                };
            }
        }

        /// <summary>
        /// Loads an executable from embedded resource into temporary directory.
        /// </summary>
        /// <returns>The absolute pathname of the executable.</returns>
        private string LoadExecutable()
        {
            // The files are extracted into a fixed subfolder of the temp directory and overwritten
            // on every call.
            var temp = Path.GetTempPath();
            var tempPath = Path.Combine(temp, this.AdbTempDirectory);
            if (!System.IO.Directory.Exists(tempPath))
            {
                System.IO.Directory.CreateDirectory(tempPath);
            }

            this.LoadExecutableResources(tempPath);

            var tempFile = System.IO.Path.Combine(tempPath, this.AdbTempFile);
            // Returns null when the main executable is absent after extraction, and Initialize
            // then throws.
            if (File.Exists(tempFile))
            {
                return tempFile;
            }

            return null;
        }

        /// <summary>
        /// Loads the executable resources.
        /// </summary>
        /// <param name="tempPath">The temporary path.</param>
        private void LoadExecutableResources(string tempPath)
        {
            string[] names = { this.AdbTempFile, "AdbWinApi.dll", "AdbWinUsbApi.dll", "EULA.txt" };
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();

            foreach (var name in names)
            {
                // The resource name is the namespace of AdbResources followed by ".Files." and the
                // file name, which is what the empty AdbResources class is for. A missing resource
                // throws.
                var resourceStream = assembly.GetManifestResourceStream(typeof(AdbResources).Namespace + ".Files." + name);
                try
                {
                    if (resourceStream == null)
                    {
                        throw new InvalidOperationException(string.Format("The '{0}' could not be resolved.", name));
                    }

                    byte[] resource = new byte[4096];
                    // Starts at 1 so the loop runs at least once. The final Read returns 0 and
                    // writes nothing.
                    int read = 1;
                    using (var resourceFile = new FileStream(System.IO.Path.Combine(tempPath, name), System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 4096, FileOptions.SequentialScan))
                    {
                        while (read > 0)
                        {
                            read = resourceStream.Read(resource, 0, resource.Length);
                            resourceFile.Write(resource, 0, read);
                        }
                    }
                }
                finally
                {
                    if (resourceStream != null)
                    {
                        resourceStream.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Determines whether the given path is the item that connects a TCP/IP device.
        /// </summary>
        /// <param name="path">The path to evaluate.</param>
        /// <returns>True, if the path is the connect item.</returns>
        private bool IsPCRootPath(string path)
        {
            // Prefix match, so paths below the item count too.
            return path.StartsWith(@"\" + this.PCRoot);
        }

        /// <summary>
        /// Determines whether the given path is a link to a newer version.
        /// </summary>
        /// <param name="path">The path to evaluate.</param>
        /// <returns>True, if the path is a link to a newer version.</returns>
        private bool IsUpgradePath(string path)
        {
            return path.StartsWith(@"\" + this.UpgradeItem);
        }

        /// <summary>
        /// Determines whether the given path is an application file to install.
        /// </summary>
        /// <param name="path">The path to evaluate.</param>
        /// <returns>True, if the path is an application file.</returns>
        private bool IsInstallAppPath(string path)
        {
            return path.EndsWith(ResourceStrings.DecodeString(-1359598584));
        }

        /// <summary>
        /// Connects a device over TCP/IP.
        /// </summary>
        /// <param name="address">The address in the form IP:Port.</param>
        private void ConnectDeviceTCPIP(string address)
        {
            IPEndPoint endPoint;
            // An unparsable address is only logged, and nothing is added to the map.
            if (!TryParseEndPoint(address, out endPoint))
            {
                this.logMessageCallback(LogMessageType.OperationComplete, string.Format(ResourceStrings.DecodeString(-1359598587), address));
                return;
            }

            var reply = this.CommunicationService.ConnectDeviceAsync(endPoint).Result;
            if (reply.IsSuccess)
            {
                // The device is added at once under "\IP:Port", the same key GetFileSystemInfos
                // looks up after connecting.
                this.serialNumberToDevice[@"\" + endPoint.ToString()] = new DeviceInfo(endPoint.ToString(), ResourceStrings.DecodeString(-1359598479));
                this.logMessageCallback(LogMessageType.OperationComplete, string.Format(ResourceStrings.DecodeString(-1359598516), endPoint.ToString()));
                try
                {
                    // The address is remembered only after a successful connect. A failure to
                    // store it is logged as Details.
                    Properties.Settings.Default.LastUsedIPPort = endPoint.ToString();
                    this.SaveSettings();
                }
                catch (Exception exception)
                {
                    this.logMessageCallback(LogMessageType.Details, string.Format(ResourceStrings.DecodeString(-1359598507), exception.ToString()));
                }
            }
            else
            {
                this.logMessageCallback(LogMessageType.OperationComplete, string.Format(ResourceStrings.DecodeString(-1359598205), endPoint.ToString()));
            }
        }

        /// <summary>
        /// Parses an IP:Port address.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="endPoint">The parsed end point.</param>
        /// <returns>True, if the address could be parsed.</returns>
        private static bool TryParseEndPoint(string address, out IPEndPoint endPoint)
        {
            endPoint = null;
            // With two or more parts the last one is the port, and the parts before it are joined
            // back and parsed as the address.
            var parts = address.Split(':');
            IPAddress ipAddress;
            if (parts.Length >= 2)
            {
                if (!IPAddress.TryParse(string.Join(ResourceStrings.DecodeString(-1359598097), parts, 0, parts.Length - 1), out ipAddress))
                {
                    return false;
                }
            }
            else if (!IPAddress.TryParse(parts[0], out ipAddress))
            {
                return false;
            }

            int port;
            // NumberStyles.None accepts digits only, with no sign or spaces. Ports above 65535 are
            // rejected, while 0 passes.
            if (!int.TryParse(parts[parts.Length - 1], NumberStyles.None, NumberFormatInfo.CurrentInfo, out port) || port > IPEndPoint.MaxPort)
            {
                return false;
            }

            endPoint = new IPEndPoint(ipAddress, port);
            return true;
        }

        /// <summary>
        /// Initializes the service parameters.
        /// </summary>
        /// <param name="serviceParameters">The service parameters.</param>
        public void InitializeParameters(ServiceParameters serviceParameters)
        {
        }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            // Only the communication service is disposed here.
            this.CommunicationService.Dispose();
        }
        #endregion

        /// <summary>
        /// Converts a key-value pair to a NetFileSystemInfo.
        /// </summary>
        /// <param name="pair">The pair to convert.</param>
        /// <returns>The convert value pair.</returns>
        private NetFileSystemInfo DevicePairToNetSystemInfo(KeyValuePair<string, DeviceInfo> pair)
        {
            // Entries carrying PCSerialNumber are the fixed items and are shown as files.
            // Substring(1) removes the leading backslash from the key.
            if (pair.Value.SerialNumber == this.PCSerialNumber)
            {
                return new NetFileInfo(pair.Key.Substring(1));
            }
            else
            {
                return new NetDirectoryInfo(pair.Key.Substring(1));
            }
        }

        /// <summary>
        /// Converts the application entry into a net file info.
        /// </summary>
        /// <param name="entry">The application entry.</param>
        /// <returns>The file info.</returns>
        private static NetFileInfo ApplicationEntryToNetSystemInfo(ApplicationEntry entry)
        {
            return new NetFileInfo(entry.Name);
        }

        /// <summary>
        /// Converts the file entry to a file system information.
        /// </summary>
        /// <param name="entry">The file entry.</param>
        /// <returns>The converted file system information.</returns>
        private static NetFileSystemInfo EntryToNetSystemInfo(FileEntry entry)
        {
            if (entry.FileType == FileType.Directory)
            {
                // Directories get no length here. Computed sizes are applied later in
                // GetFileSystemInfos.
                var directoryInfo = new NetDirectoryInfo(entry.Name);
                directoryInfo.LastWriteTime = entry.Date;
                // The permission bits are cast across unchanged, so both permission types must use
                // the same bit values.
                directoryInfo.UnixPermissions = new UnixFilePermissions((UnixFilePermissionsMode)entry.Permissions.ToUInt());
                return directoryInfo;
            }

            var fileInfo = new NetFileInfo(entry.Name);
            fileInfo.Length = entry.Size;
            fileInfo.LastWriteTime = entry.Date;
            fileInfo.UnixPermissions = new UnixFilePermissions((UnixFilePermissionsMode)entry.Permissions.ToUInt());
            return fileInfo;
        }

        /// <summary>
        /// Determines whether the specified entry is a directory.
        /// </summary>
        /// <param name="entry">The file entry.</param>
        /// <returns>True, if the file entry is a directory.</returns>
        private static bool IsDirectory(FileEntry entry)
        {
            return entry.FileType == FileType.Directory;
        }

        /// <summary>
        /// Holds the state of the options dialog.
        /// </summary>
        private sealed partial class OptionsContext
        {
            /// <summary>
            /// Indicates whether the options dialog is still open.
            /// </summary>
            public bool isWaiting;

            /// <summary>
            /// The owning service.
            /// </summary>
            public TotalAndDroidFsService service;

            /// <summary>
            /// The dialog window.
            /// </summary>
            public IntPtr owner;
        }
    }
}
