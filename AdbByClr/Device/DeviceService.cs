/*
 * Queries and controls Android devices through an ADB server, using channels obtained from the
 * injected communication service. Most operations follow one pattern: open a plain channel and
 * select the device, or open a shell channel bound to the device, then run one command whose
 * output is collected by a receiver object, and release the channel in a finally block. Device
 * listing reads the server's length-prefixed device list, splits it into entries, and parses each
 * one. Each online device is then enriched by calling the busybox probe, remount, root restart and
 * device ID methods in turn, each on its own channel. Plain channels are released without waiting,
 * while shell channels go back through ReleaseShellChannel keyed by the same device.
 */
namespace AdbByClr.Device
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;

    using AdbByClr.Communication;
    using AdbByClr.Logging;

    /// <summary>
    /// The device service.
    /// </summary>
    [Export(typeof(IDeviceService))]
    public class DeviceService : IDeviceService
    {
        /// <summary>
        /// The communication service.
        /// </summary>
        private readonly ICommunicationService communicationService;

        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceService"/> class.
        /// </summary>
        /// <param name="communicationService">
        /// The communication service.
        /// </param>
        [ImportingConstructor]
        public DeviceService(ICommunicationService communicationService, [Import(AllowDefault = true)]ILogger logger = null)
        {
            this.communicationService = communicationService;
            this.logger = logger;
            // The logger import is optional, so a missing logger is replaced by a NullLogger;
            // every later LogMessage call can then run without a null check.
            if (this.logger == null)
            {
                this.logger = new NullLogger();
            }
        }

        /// <summary>
        /// The get devices async.
        /// </summary>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<IEnumerable<DeviceInfo>> GetDevicesAsync()
        {
            // Each call gets its own channel, and the finally block releases it even when the
            // error reply below throws.
            IAdbChannel channel = await this.communicationService.CreateChannelAsync();
            try
            {
                await channel.WriteAsync(DeviceServiceConstants.GetDevicesRequest);
                AdbReply reply = await channel.ReadAdbReplyAsync();
                // Both the transport result and the server's status must be good; on failure the
                // server's message is put into the AdbException.
                if (!reply.IOSuccess || !reply.Okay)
                {
                    throw new AdbException(string.Format("[DEV_SRV]: Error while getting devices: {0}", reply.Message), null);
                }

                // The list payload is read after the status reply, so this read only happens once
                // that reply has been accepted.
                string response = await channel.ReadToEndWithLenghtPrefix();
                // Entries are split on both newlines and DeviceInfo.Separator. RemoveEmptyEntries
                // drops blanks such as the one after a trailing newline, so an empty list gives an
                // empty array and an empty result.
                string[] deviceInfoStrings = response.Split(new[] { "\n", DeviceInfo.Separator }, StringSplitOptions.RemoveEmptyEntries);

                // Select is lazy; WhenAll enumerates it and starts every GetDeviceInfoAsync before
                // awaiting any, so per-device probes overlap. The result array keeps the entry
                // order. If any entry fails to parse, the awaited WhenAll throws, and the listing
                // channel is held until all probes finish.
                IEnumerable<Task<DeviceInfo>> taskCollection = deviceInfoStrings.Select(this.GetDeviceInfoAsync);
                DeviceInfo[] devices = await Task.WhenAll(taskCollection);
                return devices;
            }
            finally
            {
                // ReleaseChannel does not wait for the release, so the method returns as soon as
                // the release has been started.
                ReleaseChannel(this.communicationService, channel);
            }
        }

        /// <summary>
        /// The get devices in parallel.
        /// </summary>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<IEnumerable<DeviceInfo>> GetDevicesInParallel()
        {
            // Same listing steps as GetDevicesAsync, except that a bad reply throws
            // InvalidOperationException instead of AdbException.
            IAdbChannel channel = await this.communicationService.CreateChannelAsync();
            try
            {
                await channel.WriteAsync(DeviceServiceConstants.GetDevicesRequest);
                AdbReply reply = await channel.ReadAdbReplyAsync();
                if (!reply.IOSuccess || !reply.Okay)
                {
                    throw new InvalidOperationException(string.Format("[DEV_SRV]: Error while getting devices: {0}", reply.Message));
                }

                string response = await channel.ReadToEndWithLenghtPrefix();
                string[] deviceInfoStrings = response.Split(new[] { "\n", DeviceInfo.Separator }, StringSplitOptions.RemoveEmptyEntries);

                // The per-entry work is handed to AsEnumerableInParallel with GetDeviceInfoAsync
                // as the selector. The finally then releases the listing channel as soon as that
                // call returns, not after the probes finish as in GetDevicesAsync.
                return deviceInfoStrings.AsEnumerableInParallel(this.GetDeviceInfoAsync);
            }
            finally
            {
                ReleaseChannel(this.communicationService, channel);
            }
        }

        /// <summary>
        /// The get device info async.
        /// </summary>
        /// <param name="deviceLine">
        /// The device info string.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        private async Task<DeviceInfo> GetDeviceInfoAsync(string deviceLine)
        {
            // The entry must match DeviceListInfoRegEx; its first and second capture groups become
            // the two DeviceInfo constructor arguments.
            Match match = DeviceServiceConstants.DeviceListInfoRegEx.Match(deviceLine);
            if (match.Success)
            {
                DeviceInfo info = new DeviceInfo(match.Groups[1].Value, match.Groups[2].Value);
                // Only online devices are probed; entries in any other state are returned with
                // just the parsed values.
                if (info.State == DeviceState.Online)
                {
                    // Probes run one after another in this order, each opening its own channel. A
                    // failed remount is only logged as a warning and does not stop the later
                    // steps.
                    bool busyBoxAvailable = await this.GetBusyBoxAvailableAsync(info);
                    info.BusyBoxAvailable = busyBoxAvailable;
                    bool remountSuccesful = await this.RemountSystemFolderAsync(info);
                    if (!remountSuccesful)
                    {
                        this.logger.LogMessage(LogLevel.Warn, "[DEV_SRV]: Mount failed, not important.");
                    }

                    // The root restart's returned object carries no outcome, so this step cannot
                    // fail the listing unless it throws.
                    await this.RestartAsRootAsync(info);
                    DeviceIdReply deviceIdReply = await this.GetDeviceIdAsync(info);
                    // A null ID from the reply keeps whatever DeviceId the parsed DeviceInfo
                    // already had.
                    info.DeviceId = deviceIdReply.DeviceId ?? info.DeviceId;
                }

                return info;
            }
            
            // A non-matching entry throws, which faults the whole WhenAll in GetDevicesAsync.
            throw new ArgumentException("Device info data is invalid");
        }

        /// <summary>
        /// The release channel.
        /// </summary>
        /// <param name="communicationService">
        /// The communication service.
        /// </param>
        /// <param name="channel">
        /// The channel.
        /// </param>
        private static void ReleaseChannel(ICommunicationService communicationService, IAdbChannel channel)
        {
            // The release task is not awaited: callers do not wait for it to complete, and an
            // exception from it does not reach them.
            Task releaseTask = communicationService.ReleaseAsync(channel);
        }

        #region IDeviceService Members
        /// <summary>
        /// The get busy box available async.
        /// </summary>
        /// <param name="deviceInfo">
        /// The device info.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<bool> GetBusyBoxAvailableAsync(DeviceInfo deviceInfo)
        {
            // Shell channels are bound to one device and must be handed back with the same
            // deviceInfo, as the finally does.
            IAdbChannel shellChannel = await this.communicationService.CreateShellChannelAsync(deviceInfo);
            try
            {
                BusyBoxAvailabilityReceiver receiver = new BusyBoxAvailabilityReceiver();
                // The interactive receiver wraps the busybox receiver, which decides the result
                // the command reports.
                InteractiveShellBytesReceiver bytesReceiver = new InteractiveShellBytesReceiver(receiver);
                OperationResult result = await shellChannel.ExecuteInteractiveShellCommandGetRawBytesAsync(DeviceServiceConstants.BusyboxCommand, CancellationToken.None, bytesReceiver);
                // Only Exists counts as available; every other result, including Success, gives
                // false.
                return result == OperationResult.Exists;
            }
            finally
            {
                this.communicationService.ReleaseShellChannel(deviceInfo, shellChannel);
            }
        }

        /// <summary>
        /// The get log cat async.
        /// </summary>
        /// <param name="deviceInfo">
        /// The device info.
        /// </param>
        /// <param name="logCatPriority">
        /// The log cat priority.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<IEnumerable<string>> GetLogcatAsync(DeviceInfo deviceInfo, LogcatPriority logCatPriority = LogcatPriority.Verbose)
        {
            IAdbChannel channel = await this.communicationService.CreateChannelAsync();
            try
            {
                // Device selection must succeed before any command is sent. Failure is logged and
                // gives an empty sequence rather than an exception.
                AdbReply reply = await channel.SetDeviceAsync(deviceInfo);
                if (!reply.IOSuccess || !reply.Okay)
                {
                    this.logger.LogMessage(LogLevel.Warn, string.Format("[DEV_SRV] {0}", reply.Message));
                    return Enumerable.Empty<string>();
                }

                AllLinesReceiver receiver = new AllLinesReceiver();
                // The priority enum is formatted into the command template by its name; for the
                // default, the text "Verbose" fills the placeholder.
                string command = string.Format(DeviceServiceConstants.LogCatCommand, logCatPriority);
                // The command's OperationResult is ignored; whatever lines the receiver collected
                // are returned, which may be a partial set.
                await channel.ExecuteCommandAsync(command, CancellationToken.None, receiver);
                return receiver.Lines;
            }
            finally
            {
                ReleaseChannel(this.communicationService, channel);
            }
        }

        /// <summary>
        /// The get bugreport async.
        /// </summary>
        /// <param name="deviceInfo">
        /// The device info.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<IEnumerable<string>> GetBugreportAsync(DeviceInfo deviceInfo)
        {
            IAdbChannel channel = await this.communicationService.CreateChannelAsync();
            try
            {
                // Same selection rule as the logcat method: a selection failure logs a warning and
                // yields no lines.
                AdbReply reply = await channel.SetDeviceAsync(deviceInfo);
                if (!reply.IOSuccess || !reply.Okay)
                {
                    this.logger.LogMessage(LogLevel.Warn, string.Format("[DEV_SRV] {0}", reply.Message));
                    return Enumerable.Empty<string>();
                }

                AllLinesReceiver receiver = new AllLinesReceiver();
                // As with logcat, only the collected lines are returned, and the command result is
                // discarded.
                await
                    channel.ExecuteCommandAsync(
                        DeviceServiceConstants.BugreportCommand, CancellationToken.None, receiver);
                return receiver.Lines;
            }
            finally
            {
                ReleaseChannel(this.communicationService, channel);
            }
        }

        /// <summary>
        /// The execute custom shell command async.
        /// </summary>
        /// <param name="deviceInfo">
        /// The device info.
        /// </param>
        /// <param name="command">
        /// The command.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<IEnumerable<string>> ExecuteCustomShellCommandAsync(DeviceInfo deviceInfo, string command)
        {
            IAdbChannel channel = await this.communicationService.CreateChannelAsync();
            try
            {
                // A selection failure here also returns an empty sequence, so callers cannot tell
                // it apart from a command that printed nothing.
                AdbReply reply = await channel.SetDeviceAsync(deviceInfo);
                if (!reply.IOSuccess || !reply.Okay)
                {
                    this.logger.LogMessage(LogLevel.Warn, string.Format("[DEV_SRV] {0}", reply.Message));
                    return Enumerable.Empty<string>();
                }

                AllLinesReceiver receiver = new AllLinesReceiver();
                // The caller's text is wrapped into the request as "shell:" + command + ";"; for
                // example, "ls" becomes "shell:ls;".
                await channel.ExecuteCommandAsync(string.Format("shell:{0};", command), CancellationToken.None, receiver);
                return receiver.Lines;
            }
            finally
            {
                ReleaseChannel(this.communicationService, channel);
            }
        }

        /// <summary>
        /// The get kernel log async.
        /// </summary>
        /// <param name="deviceInfo">
        /// The device info.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<IEnumerable<string>> GetKernelLogAsync(DeviceInfo deviceInfo)
        {
            IAdbChannel channel = await this.communicationService.CreateChannelAsync();
            try
            {
                // Selection failure is logged and gives an empty sequence, as in the other
                // line-returning methods.
                AdbReply reply = await channel.SetDeviceAsync(deviceInfo);
                if (!reply.IOSuccess || !reply.Okay)
                {
                    this.logger.LogMessage(LogLevel.Warn, string.Format("[DEV_SRV] {0}", reply.Message));
                    return Enumerable.Empty<string>();
                }

                AllLinesReceiver receiver = new AllLinesReceiver();
                // The kernel log lines come back exactly as the receiver collected them, and the
                // command's result is not checked.
                await
                    channel.ExecuteCommandAsync(DeviceServiceConstants.DmesgCommand, CancellationToken.None, receiver);
                return receiver.Lines;
            }
            finally
            {
                ReleaseChannel(this.communicationService, channel);
            }
        }

        /// <summary>
        /// The remount system folder async.
        /// </summary>
        /// <param name="deviceInfo">
        /// The device info.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<bool> RemountSystemFolderAsync(DeviceInfo deviceInfo)
        {
            IAdbChannel channel = await this.communicationService.CreateChannelAsync();
            try
            {
                AdbReply reply = await channel.SetDeviceAsync(deviceInfo);
                // Unlike the line-returning methods, a selection failure here is reported as
                // false.
                if (!reply.IOSuccess || !reply.Okay)
                {
                    this.logger.LogMessage(LogLevel.Warn, string.Format("[DEV_SRV] {0}", reply.Message));
                    return false;
                }

                SucceedReceiver receiver = new SucceedReceiver();
                OperationResult result = await channel.ExecuteCommandAsync(DeviceServiceConstants.RemountCommand, CancellationToken.None, receiver);
                // True only when the command reports Success; any other result gives false, which
                // GetDeviceInfoAsync merely logs.
                return result == OperationResult.Success;
            }
            finally
            {
                ReleaseChannel(this.communicationService, channel);
            }
        }
        #endregion 

        #region Additional public API
        /// <summary>
        /// The capture screen async.
        /// </summary>
        /// <param name="deviceInfo">
        /// The device info.
        /// </param>
        /// <param name="cancelToken">
        /// The cancel token.
        /// </param>
        /// <param name="progress">
        /// The progress.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<DeviceImageReply> CaptureScreenAsync(
            DeviceInfo deviceInfo, CancellationToken cancelToken, ITotalProgress<int> progress)
        {
            IAdbChannel channel = await this.communicationService.CreateChannelAsync();
            try
            {
                AdbReply reply = await channel.SetDeviceAsync(deviceInfo);
                // A selection failure is returned as a Failed reply carrying the server message,
                // not thrown.
                if (!reply.IOSuccess || !reply.Okay)
                {
                    return new DeviceImageReply(OperationResult.Failed, string.Format("[DEV_SRV]: Error while setting device for channel: {0}", reply.Message));
                }

                // The receiver is given the caller's token and progress sink, and the same token
                // is passed to the command so cancellation reaches both.
                SreenshotOutputBytesReceiver receiver = new SreenshotOutputBytesReceiver(cancelToken, progress);
                OperationResult result = await channel.ExecuteCommandGetRawBytesAsync(DeviceServiceConstants.CaptureScreenCommand, cancelToken, receiver);

                // The reply takes the command's result as is, and width, height and image are
                // filled in even when that result is not a success.
                DeviceImageReply imageReply = new DeviceImageReply(result);
                imageReply.Width = receiver.Width;
                imageReply.Height = receiver.Height;
                // ToArray copies the collected bytes, so the reply does not share the receiver's
                // buffer.
                imageReply.Image = receiver.Buffer.ToArray();

                return imageReply;
            }
            finally
            {
                ReleaseChannel(this.communicationService, channel);
            }
        }

        /// <summary>
        /// The restart as root async.
        /// </summary>
        /// <param name="deviceInfo">
        /// The device info.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<object> RestartAsRootAsync(DeviceInfo deviceInfo)
        {
            // Both paths return a fresh object, and the root command's result is discarded, so
            // callers learn nothing about the outcome.
            IAdbChannel channel = await this.communicationService.CreateChannelAsync();
            try
            {
                AdbReply reply = await channel.SetDeviceAsync(deviceInfo);
                if (!reply.IOSuccess || !reply.Okay)
                {
                    this.logger.LogMessage(LogLevel.Warn, string.Format("[DEV_SRV] {0}", reply.Message));
                    return new object();
                }

                SucceedReceiver receiver = new SucceedReceiver();
                await channel.ExecuteCommandAsync(DeviceServiceConstants.RootCommand, CancellationToken.None, receiver);
                return new object();
            }
            finally
            {
                ReleaseChannel(this.communicationService, channel);
            }
        }

        /// <summary>
        /// The reboot async.
        /// </summary>
        /// <param name="deviceInfo">
        /// The device info.
        /// </param>
        /// <param name="rebootOption">
        /// The reboot option.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<object> RebootAsync(
            DeviceInfo deviceInfo, RebootOption rebootOption = RebootOption.None)
        {
            IAdbChannel channel = await this.communicationService.CreateChannelAsync();
            try
            {
                AdbReply reply = await channel.SetDeviceAsync(deviceInfo);
                // A selection failure only logs a warning and returns, so no reboot request is
                // sent.
                if (!reply.IOSuccess || !reply.Okay)
                {
                    this.logger.LogMessage(LogLevel.Warn, string.Format("[DEV_SRV] {0}", reply.Message));
                    return new object();
                }

                SucceedReceiver receiver = new SucceedReceiver();
                string command = DeviceServiceConstants.RebootCommand;
                // Each listed option maps to its own command constant; None and any value not
                // listed fall back to the plain reboot command.
                switch (rebootOption)
                {
                    case RebootOption.Recovery:
                        command = DeviceServiceConstants.RebootToRecoveryCommand;
                        break;
                    case RebootOption.Bootloader:
                        command = DeviceServiceConstants.RebootToBootloaderCommand;
                        break;
                    case RebootOption.Download:
                        command = DeviceServiceConstants.RebootToDownloadCommand;
                        break;
                    case RebootOption.HotReboot:
                        command = DeviceServiceConstants.HotRebootCommand;
                        break;
                    case RebootOption.PowerOff:
                        command = DeviceServiceConstants.PowerOffCommand;
                        break;
                    case RebootOption.SafeMode:
                        command = DeviceServiceConstants.RebootToSafeModeCommand;
                        break;
                    case RebootOption.Sideload:
                        command = DeviceServiceConstants.RebootToSideloadCommand;
                        break;
                    case RebootOption.SideloadAutoReboot:
                        command = DeviceServiceConstants.RebootToSideloadAutoRebootCommand;
                        break;
                    case RebootOption.None:
                    default:
                        command = DeviceServiceConstants.RebootCommand;
                        break;
                }

                // The chosen command's result is ignored, and the method returns a fresh object
                // whether or not the device accepted it.
                await channel.ExecuteCommandAsync(command, CancellationToken.None, receiver);
                return new object();
            }
            finally
            {
                ReleaseChannel(this.communicationService, channel);
            }
        }

        /// <summary>
        /// The install application async.
        /// </summary>
        /// <param name="deviceInfo">
        /// The device info.
        /// </param>
        /// <param name="remotePath">
        /// The remote path.
        /// </param>
        /// <param name="options">
        /// The options.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<OperationReply> InstallApplicationAsync(
            DeviceInfo deviceInfo, string remotePath, InstallationOptions options = null)
        {
            IAdbChannel shellChannel = await this.communicationService.CreateShellChannelAsync(deviceInfo);
            try
            {
                var installReceiver = new InstallReceiver();
                InteractiveShellBytesReceiver bytesReceiver = new InteractiveShellBytesReceiver(installReceiver);
                // With null options both flags are empty strings; each flag is set only when its
                // option is true.
                string reinstallFlag = options != null && options.Reinstall ? "-r" : string.Empty;
                string onSdCardFlag = options != null && options.InstallOnSdcard ? "-s" : string.Empty;
                // The template is filled with the reinstall flag, the SD card flag and then the
                // path; for example, Reinstall only gives "-r", "" and the path in that order.
                string interactiveCommand = string.Format(DeviceServiceConstants.InstallInteractiveCommand, reinstallFlag, onSdCardFlag, remotePath);

                OperationResult result =
                await shellChannel.ExecuteInteractiveShellCommandGetRawBytesAsync(
                    interactiveCommand, CancellationToken.None, bytesReceiver);

                // On failure the installer's collected output lines are joined with
                // Environment.NewLine and returned with the result as the reply's message.
                if (result != OperationResult.Success)
                {
                    var output = string.Join(Environment.NewLine, installReceiver.Lines);
                    return new OperationReply(result, output);
                }

                // On success the bare result is returned, which relies on a conversion from
                // OperationResult to OperationReply.
                return result;
            }
            finally
            {
                this.communicationService.ReleaseShellChannel(deviceInfo, shellChannel);
            }
        }

        /// <summary>
        /// The get installed applications async.
        /// </summary>
        /// <param name="deviceInfo">
        /// The device info.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<IEnumerable<ApplicationEntry>> GetInstalledApplicationsAsync(DeviceInfo deviceInfo)
        {
            IAdbChannel shellChannel = await this.communicationService.CreateShellChannelAsync(deviceInfo);
            try
            {
                ListPackagesReceiver receiver = new ListPackagesReceiver();
                InteractiveShellBytesReceiver bytesReceiver = new InteractiveShellBytesReceiver(receiver);

                // The package list is run through the interactive shell, and the lines are kept by
                // ListPackagesReceiver.
                OperationResult result =
                    await shellChannel.ExecuteInteractiveShellCommandGetRawBytesAsync(
                        DeviceServiceConstants.ListPackagesCommand, CancellationToken.None, bytesReceiver);

                if (result == OperationResult.Success)
                {
                    // Each collected line becomes one entry named by that line. The Select is
                    // lazy, but it reads lines already held by the receiver, so releasing the
                    // channel first does not affect it.
                    return receiver.Lines.Select(x => new ApplicationEntry() { Name = x });
                }

                // On failure a single placeholder entry holding the error text is returned.
                // Callers see a one-item list rather than an empty list or an exception.
                return Enumerable.Repeat(new ApplicationEntry() { Name = "[DEV_SRV] Error retreiving package names." }, 1);
            }
            finally
            {
                this.communicationService.ReleaseShellChannel(deviceInfo, shellChannel);
            }
        }

        /// <summary>
        /// The uninstall application async.
        /// </summary>
        /// <param name="deviceInfo">
        /// The device info.
        /// </param>
        /// <param name="packageName">
        /// The package name.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<OperationReply> UninstallApplicationAsync(
            DeviceInfo deviceInfo, string packageName)
        {
            IAdbChannel shellChannel = await this.communicationService.CreateShellChannelAsync(deviceInfo);
            try
            {
                SucceedReceiver receiver = new SucceedReceiver();
                InteractiveShellBytesReceiver bytesReceiver = new InteractiveShellBytesReceiver(receiver);
                // The package name is formatted into the uninstall template without any change.
                string interactiveCommand = string.Format(DeviceServiceConstants.UninstallCommand, packageName);

                OperationResult result =
                await shellChannel.ExecuteInteractiveShellCommandGetRawBytesAsync(
                    interactiveCommand, CancellationToken.None, bytesReceiver);

                // The reply carries the shell result together with the receiver's lines, whether
                // or not the uninstall succeeded.
                return new OperationReply(result, receiver.Lines);
            }
            finally
            {
                this.communicationService.ReleaseShellChannel(deviceInfo, shellChannel);
            }
        }

        /// <summary>
        /// The get device id async.
        /// </summary>
        /// <param name="deviceInfo">
        /// The device info.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<DeviceIdReply> GetDeviceIdAsync(DeviceInfo deviceInfo)
        {
            IAdbChannel shellChannel = await this.communicationService.CreateShellChannelAsync(deviceInfo);
            try
            {
                InteractiveShellLinesReceiver linesReceiver = new InteractiveShellLinesReceiver();
                InteractiveShellBytesReceiver bytesReceiver = new InteractiveShellBytesReceiver(linesReceiver);

                OperationResult result =
                    await shellChannel.ExecuteInteractiveShellCommandGetRawBytesAsync(
                        DeviceServiceConstants.DeviceIdCommand, CancellationToken.None, bytesReceiver);

                // The reply starts with the shell command's result; it may be upgraded to Success
                // below.
                DeviceIdReply reply = new DeviceIdReply(result);
                // Only the first output line containing DeviceIdObtainingCommand is used, and any
                // later matches are ignored.
                var idLine = linesReceiver.Lines.FirstOrDefault(l => l.Contains(DeviceServiceConstants.DeviceIdObtainingCommand));
                if (idLine != null)
                {
                    // Everything up to and including the marker is removed, keeping the text after
                    // it; for example, a marker found at index 5 with length 10 removes the first
                    // 15 characters.
                    reply.DeviceId = idLine.Remove(0, idLine.IndexOf(DeviceServiceConstants.DeviceIdObtainingCommand) + DeviceServiceConstants.DeviceIdObtainingCommand.Length);

                    // Success is set only when some text follows the marker. An empty remainder,
                    // or no matching line at all, leaves the shell result in place.
                    if (!string.IsNullOrEmpty(reply.DeviceId))
                    {
                        reply.OperationResult = OperationResult.Success;
                    }
                }

                return reply;
            }
            finally
            {
                this.communicationService.ReleaseShellChannel(deviceInfo, shellChannel);
            }
        }

        #endregion
    }
}
