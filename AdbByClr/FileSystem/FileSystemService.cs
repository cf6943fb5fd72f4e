/*
 * Performs file operations on an ADB device over two kinds of channel. Stat, listing and directory
 * creation use a channel from CreateChannelAsync that PrepareChannelForSyncAsync switches to sync
 * mode. They write a binary request built by MakeStatRequest, MakeListRequest or MakeWrappedData,
 * parse fixed-size replies read into pooled buffers, and release the channel without waiting. Size
 * queries, removals, chmod, copy and move instead format a shell command with escaped paths, run
 * it on a shell channel and return its captured output lines only when it fails. Each public
 * method opens its own channel and releases it in a finally block, so calls share only the
 * injected services.
 */
namespace AdbByClr.FileSystem
{
    using AdbByClr.BufferPoolService;
    using AdbByClr.Communication;
    using AdbByClr.Device;
    using AdbByClr.Logging;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;

    [Export(typeof(IFileSystemService))]
    public class FileSystemService : IFileSystemService
    {
        /// <summary>
        /// Reply size for a stat: the reply id followed by three 32-bit fields (mode, size, time),
        /// hence 12 extra bytes.
        /// </summary>
        private static readonly int STAT_LENGTH_BYTES = Constants.STATRequestBytes.Length + 12;
        /// <summary>
        /// Header size for one directory entry: the entry id followed by four 32-bit fields (mode,
        /// size, time, name length), hence 16 extra bytes; the name itself is read separately.
        /// </summary>
        private static readonly int DENT_LENGTH_BYTES = Constants.DentCommandBytes.Length + 16;

        private readonly ICommunicationService communicationService;
        private readonly ILogger logger;
        private readonly ISyncFileOperationsSupportService syncFileOperationsSupportService;
        private readonly IBufferPoolService bufferPoolService;

        /// <summary>
        /// MEF builds this through the importing constructor. The logger import may be absent, so
        /// it is replaced by a NullLogger and the field is never null after construction.
        /// </summary>
        [ImportingConstructor]
        public FileSystemService(ICommunicationService communicationService, ISyncFileOperationsSupportService syncFileOperationsSupportService, IBufferPoolService bufferPoolService, [Import(AllowDefault=true)]ILogger logger = null)
        {
            this.bufferPoolService = bufferPoolService;
            this.syncFileOperationsSupportService = syncFileOperationsSupportService;
            this.logger = logger;
            if (this.logger == null)
            {
                this.logger = new NullLogger();
            }

            this.communicationService = communicationService;
        }

        /// <summary>
        /// Runs the size shell command for the escaped path. FileEntrySizeLinesReceiver parses the
        /// output as InteractiveShellBytesReceiver feeds it lines. On success only the parsed size
        /// is returned; on any other result the raw lines are returned instead, so the caller can
        /// see the shell's message.
        /// </summary>
        public async Task<StatOperationReply> GetFileEntrySizeAsync(DeviceInfo deviceInfo, string path, CancellationToken cancelToken)
        {
            string escapedPath = LinuxPath.EscapePath(path);
            IAdbChannel channel = await this.communicationService.CreateShellChannelAsync(deviceInfo);
            try
            {
                FileEntrySizeLinesReceiver rawDataReceiver = new FileEntrySizeLinesReceiver(path);
                var rawDataConverter = new InteractiveShellBytesReceiver(rawDataReceiver);
                OperationResult result = await channel.ExecuteInteractiveShellCommandGetRawBytesAsync(string.Format(FileSystemConstants.GetFileEntrySizeCommand, escapedPath), cancelToken, rawDataConverter);
                if (result != OperationResult.Success)
                {
                    return new StatOperationReply(result, rawDataReceiver.Lines);
                }
                else
                {
                    return new StatOperationReply(result) { Size = rawDataReceiver.FileEntrySize };
                }
            }
            finally
            {
                // A channel whose command was cancelled is not given back through
                // ReleaseShellChannel; it goes to ReleaseAsync, the same path used for sync
                // channels.
                if (cancelToken.IsCancellationRequested)
                {
                    FileSystemService.ReleaseSyncChannel(this.communicationService, channel);
                }
                else
                {
                    this.communicationService.ReleaseShellChannel(deviceInfo, channel);
                }
            }
        }

        /// <summary>
        /// Probes the directory by starting a sync push to path combined with "..", then sending a
        /// done marker with value 0. The outcome is read only from the failure text of the reply:
        /// "Is a directory" counts as success; a file-exists message and anything else, including a
        /// reply that did not fail, yield Failed.
        /// </summary>
        public async Task<OperationReply> MakeDirectory(DeviceInfo deviceInfo, string path)
        {
            string folderPath = LinuxPath.Combine(path, "..");
            IAdbChannel channel = await this.communicationService.CreateChannelAsync();
            try
            {
                // The channel must be in sync mode before any sync request is written; every sync
                // method here keeps this order.
                await this.syncFileOperationsSupportService.PrepareChannelForSyncAsync(channel, deviceInfo);
                // Push mode combines the regular-file type bits with rwx for user, group and
                // other.
                uint mode = FileTypeModeHelper.GetMode(FileType.File) | new FilePermissions(FilePermissionsMode.ReadWriteExecuteUser | FilePermissionsMode.ReadWriteExecuteGroup | FilePermissionsMode.ReadWriteExecuteOther).ToUInt();
                await this.syncFileOperationsSupportService.SendPushFileRequestAsync(channel, folderPath, mode);
                var request = FileSystemService.MakeWrappedData(Constants.DoneCommandBytes, 0);
                await channel.WriteAsync(request);
                // ReadSyncAdbReplyAsync has to run after the done marker is written, because the
                // device answers only once the push is closed.
                AdbReply reply = await this.syncFileOperationsSupportService.ReadSyncAdbReplyAsync(channel);
                if (reply.Fail && reply.Message.IndexOf("Is a directory", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    return OperationResult.Success;
                }
                else if (reply.Fail && reply.Message.IndexOf(FileSystemConstants.FileExistsReplyText, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    return new OperationReply(OperationResult.Failed, "No file after send");
                }
                else
                {
                    return new OperationReply(OperationResult.Failed, "Unknown reason:" + reply.Message);
                }
            }
            finally
            {
                FileSystemService.ReleaseSyncChannel(this.communicationService, channel);
            }
        }

        /// <summary>
        /// Returns one entry built from a stat reply, or null when the reply is not valid. The
        /// parent folder is path combined with "..", and the name is the last path component.
        /// </summary>
        public async Task<FileEntry> GetFileEntryAsync(DeviceInfo deviceInfo, string path)
        {
            IAdbChannel channel = await this.communicationService.CreateChannelAsync();
            try
            {
                await this.syncFileOperationsSupportService.PrepareChannelForSyncAsync(channel, deviceInfo);
                var request = FileSystemService.MakeStatRequest(path);
                await channel.WriteAsync(request);
                StatAdbReply reply = await this.ReadStatReplyAsync(channel);
                if (reply.IsValid)
                {
                    FileType fileType = FileTypeModeHelper.GetFileType(reply.Mode);
                    // The reply time is taken as seconds from the Unix epoch.
                    DateTime dateTime = reply.Time.ToDateTimeFromUnixEpoch();

                    FilePermissionsMode permMode = FileTypeModeHelper.GetFilePermissionsMode(reply.Mode);

                    FileEntry fileentry = new FileEntry(deviceInfo, LinuxPath.Combine(path, ".."), LinuxPath.GetFileName(path), fileType, false);
                    fileentry.Date = dateTime;
                    fileentry.Size = (uint)reply.Size;
                    fileentry.Permissions = new FilePermissions(permMode);
                    return fileentry;
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                FileSystemService.ReleaseSyncChannel(this.communicationService, channel);
            }
        }

        /// <summary>
        /// Keeps every name except the "." and ".." entries that a directory listing reports for
        /// itself and its parent.
        /// </summary>
        private static bool FilterFileEntryByName(string name)
        {
            return !name.Equals(".", StringComparison.OrdinalIgnoreCase) && !name.Equals("..", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Retries only on TimeoutException; any other exception propagates at once. The counter is
        /// checked before it is incremented, so there are up to 7 attempts: timeouts at counts 0
        /// through 5 each retry, and a timeout at count 6 returns the Failed reply.
        /// </summary>
        public async Task<OperationReply> Exists(DeviceInfo deviceInfo, string path)
        {
            const int retryCt = 5;
            int ct = 0;
            do
            {
                try
                {
                    return await this.ExistsViaStatAsync(deviceInfo, path);
                }
                catch (TimeoutException)
                {
                    if (ct > retryCt)
                    {
                        return new OperationReply(OperationResult.Failed, string.Format("Cannot check existence of '{0}' due to many retries", path));
                    }

                    ++ct;
                }
            }
            while (true);
        }

        /// <summary>
        /// Each attempt opens, prepares and releases its own channel, so a retry never reuses a
        /// channel that timed out. A valid stat reply means Exists; anything else means NotFound.
        /// </summary>
        private async Task<OperationReply> ExistsViaStatAsync(DeviceInfo deviceInfo, string path)
        {
            IAdbChannel channel = await this.communicationService.CreateChannelAsync();
            try
            {
                await this.syncFileOperationsSupportService.PrepareChannelForSyncAsync(channel, deviceInfo);
                var request = FileSystemService.MakeStatRequest(path);
                await channel.WriteAsync(request);
                StatAdbReply reply = await this.ReadStatReplyAsync(channel);
                if (reply.IsValid)
                {
                    return OperationResult.Exists;
                }
                else
                {
                    return OperationResult.NotFound;
                }
            }
            finally
            {
                FileSystemService.ReleaseSyncChannel(this.communicationService, channel);
            }
        }

        /// <summary>
        /// Sends one list request and then reads entry replies until one is not an entry. The loop
        /// stops on a null reply or a non-entry reply. After it, anything other than a done reply
        /// throws, including the failed reply ListViaChannelSyncAsync makes for an unknown id.
        /// </summary>
        public async Task<IEnumerable<FileEntry>> GetFileEntriesStatInternal(DeviceInfo deviceInfo, string path, CancellationToken cancelToken)
        {
            IAdbChannel adbChannel = await this.communicationService.CreateChannelAsync();
            try
            {
                await this.syncFileOperationsSupportService.PrepareChannelForSyncAsync(adbChannel, deviceInfo);
                var request = FileSystemService.MakeListRequest(path);

                await adbChannel.WriteAsync(request);

                List<FileEntry> fileEntries = new List<FileEntry>();
                ListAdbReply reply;
                while ((reply = await this.ListViaChannelSyncAsync(adbChannel)) != null && reply.IsDentId)
                {
                    // An entry whose header or name could not be fully read stops the whole
                    // listing with an exception rather than returning a partial list.
                    if (!reply.IOSuccess)
                    {
                        throw new InvalidOperationException(string.Format("Cannot read an entry of directory '{0}'", path));
                    }

                    FileType fileType = FileTypeModeHelper.GetFileType(reply.Mode);
                    DateTime dateTime = reply.Time.ToDateTimeFromUnixEpoch();

                    FilePermissionsMode permMode = FileTypeModeHelper.GetFilePermissionsMode(reply.Mode);

                    // Every entry gets the listed path as its parent folder. The "." and ".."
                    // filter is applied only after the entry is built, so those two are parsed but
                    // never returned.
                    FileEntry fileentry = new FileEntry(deviceInfo, path, reply.Name, fileType, false);
                    fileentry.Date = dateTime;
                    fileentry.Size = (uint)reply.Size;
                    fileentry.Permissions = new FilePermissions(permMode);
                    if (FileSystemService.FilterFileEntryByName(fileentry.Name))
                    {
                        fileEntries.Add(fileentry);
                    }

                    // Cancellation is checked once per entry, after it is processed; a throw here
                    // still releases the channel through the finally block.
                    cancelToken.ThrowIfCancellationRequested();
                }

                if (reply != null && !reply.IsDoneId)
                {
                    throw new InvalidOperationException(string.Format("Error occured in directory '{0}'  while list content", path));
                }

                return fileEntries;
            }
            finally
            {
                FileSystemService.ReleaseSyncChannel(this.communicationService, adbChannel);
            }
        }

        /// <summary>
        /// Runs the remove-directory shell command on the escaped path with CancellationToken.None,
        /// so the call cannot be cancelled. Output lines are returned only when the result is not
        /// Success.
        /// </summary>
        public async Task<OperationReply> RemoveDirectory(DeviceInfo deviceInfo, string path)
        {
            string escapedPath = LinuxPath.EscapePath(path);
            IAdbChannel channel = await this.communicationService.CreateShellChannelAsync(deviceInfo);
            try
            {
                InteractiveShellLinesReceiver rawDataReceiver = new InteractiveShellLinesReceiver();
                var rawDataConverter = new InteractiveShellBytesReceiver(rawDataReceiver);
                OperationResult result = await channel.ExecuteInteractiveShellCommandGetRawBytesAsync(string.Format(FileSystemConstants.RemoveDirectoryCommand, escapedPath), CancellationToken.None, rawDataConverter);
                if (result != OperationResult.Success)
                {
                    return new OperationReply(result, rawDataReceiver.Lines);
                }
                else
                {
                    return result;
                }
            }
            finally
            {
                this.communicationService.ReleaseShellChannel(deviceInfo, channel);
            }
        }

        /// <summary>
        /// Same pattern as RemoveDirectory, using RemoveAllFileEntriesCommand; the escaped path is
        /// the only format argument.
        /// </summary>
        public async Task<OperationReply> RemoveAllFileEntries(DeviceInfo deviceInfo, string path)
        {
            string escapedPath = LinuxPath.EscapePath(path);
            IAdbChannel channel = await this.communicationService.CreateShellChannelAsync(deviceInfo);
            try
            {
                InteractiveShellLinesReceiver rawDataReceiver = new InteractiveShellLinesReceiver();
                var rawDataConverter = new InteractiveShellBytesReceiver(rawDataReceiver);
                OperationResult result = await channel.ExecuteInteractiveShellCommandGetRawBytesAsync(string.Format(FileSystemConstants.RemoveAllFileEntriesCommand, escapedPath), CancellationToken.None, rawDataConverter);
                if (result != OperationResult.Success)
                {
                    return new OperationReply(result, rawDataReceiver.Lines);
                }
                else
                {
                    return result;
                }
            }
            finally
            {
                this.communicationService.ReleaseShellChannel(deviceInfo, channel);
            }
        }

        /// <summary>
        /// Same pattern as RemoveDirectory, using RemoveFileCommand on the escaped path.
        /// </summary>
        public async Task<OperationReply> RemoveFile(DeviceInfo deviceInfo, string path)
        {
            string escapedPath = LinuxPath.EscapePath(path);
            IAdbChannel channel = await this.communicationService.CreateShellChannelAsync(deviceInfo);
            try
            {
                InteractiveShellLinesReceiver rawDataReceiver = new InteractiveShellLinesReceiver();
                var rawDataConverter = new InteractiveShellBytesReceiver(rawDataReceiver);
                OperationResult result = await channel.ExecuteInteractiveShellCommandGetRawBytesAsync(string.Format(FileSystemConstants.RemoveFileCommand, escapedPath), CancellationToken.None, rawDataConverter);
                if (result != OperationResult.Success)
                {
                    return new OperationReply(result, rawDataReceiver.Lines);
                }
                else
                {
                    return result;
                }
            }
            finally
            {
                this.communicationService.ReleaseShellChannel(deviceInfo, channel);
            }
        }

        /// <summary>
        /// The mode string is put into the shell command unescaped, so it is first limited to octal
        /// digits, the letters u g o a r w x X s t and the signs + = , -. For example "755" and
        /// "u+x,g-w" pass, while "755; ls" fails on the semicolon and space. A null mode skips the
        /// check and string.Format renders it as empty; an empty string also matches.
        /// </summary>
        public async Task<OperationReply> Chmod(DeviceInfo deviceInfo, string path, string mod)
        {
            if (mod != null && !Regex.IsMatch(mod, "^[0-7ugoarwxXst+=,-]*$"))
            {
                return new OperationReply(OperationResult.Failed, "Invalid mode");
            }

            string escapedPath = LinuxPath.EscapePath(path);
            IAdbChannel channel = await this.communicationService.CreateShellChannelAsync(deviceInfo);
            try
            {
                InteractiveShellLinesReceiver rawDataReceiver = new InteractiveShellLinesReceiver();
                var rawDataConverter = new InteractiveShellBytesReceiver(rawDataReceiver);
                OperationResult result = await channel.ExecuteInteractiveShellCommandGetRawBytesAsync(string.Format(FileSystemConstants.ChmodCommand, mod, escapedPath), CancellationToken.None, rawDataConverter);
                if (result != OperationResult.Success)
                {
                    return new OperationReply(result, rawDataReceiver.Lines);
                }
                else
                {
                    return result;
                }
            }
            finally
            {
                this.communicationService.ReleaseShellChannel(deviceInfo, channel);
            }
        }

        /// <summary>
        /// Both paths are escaped separately and formatted into CopyCommand as source then
        /// destination. The command runs without cancellation, and output lines are kept only on
        /// failure.
        /// </summary>
        public async Task<OperationReply> Copy(DeviceInfo deviceInfo, string source, string destination)
        {
            string escapedSource = LinuxPath.EscapePath(source);
            string escapedDest = LinuxPath.EscapePath(destination);
            IAdbChannel channel = await this.communicationService.CreateShellChannelAsync(deviceInfo);
            try
            {
                InteractiveShellLinesReceiver rawDataReceiver = new InteractiveShellLinesReceiver();
                var rawDataConverter = new InteractiveShellBytesReceiver(rawDataReceiver);
                OperationResult result = await channel.ExecuteInteractiveShellCommandGetRawBytesAsync(string.Format(FileSystemConstants.CopyCommand, escapedSource, escapedDest), CancellationToken.None, rawDataConverter);
                if (result != OperationResult.Success)
                {
                    return new OperationReply(result, rawDataReceiver.Lines);
                }
                else
                {
                    return result;
                }
            }
            finally
            {
                this.communicationService.ReleaseShellChannel(deviceInfo, channel);
            }
        }

        /// <summary>
        /// Same pattern as Copy, using MoveCommand with source then destination.
        /// </summary>
        public async Task<OperationReply> Move(DeviceInfo deviceInfo, string source, string destination)
        {
            string escapedSource = LinuxPath.EscapePath(source);
            string escapedDest = LinuxPath.EscapePath(destination);
            IAdbChannel channel = await this.communicationService.CreateShellChannelAsync(deviceInfo);
            try
            {
                InteractiveShellLinesReceiver rawDataReceiver = new InteractiveShellLinesReceiver();
                var rawDataConverter = new InteractiveShellBytesReceiver(rawDataReceiver);
                OperationResult result = await channel.ExecuteInteractiveShellCommandGetRawBytesAsync(string.Format(FileSystemConstants.MoveCommand, escapedSource, escapedDest), CancellationToken.None, rawDataConverter);
                if (result != OperationResult.Success)
                {
                    return new OperationReply(result, rawDataReceiver.Lines);
                }
                else
                {
                    return result;
                }
            }
            finally
            {
                this.communicationService.ReleaseShellChannel(deviceInfo, channel);
            }
        }

        /// <summary>
        /// Reads one directory-entry reply in three phases: the id, then the fixed 16-byte header,
        /// then the name. A zero-length read means the stream ended. In the first phase that
        /// returns a fresh reply with no fields assigned; later it returns the reply with IOSuccess
        /// false. If the id is neither an entry nor done, IOSuccess and Okay are set false.
        /// </summary>
        private async Task<ListAdbReply> ListViaChannelSyncAsync(IAdbChannel channel)
        {
            var bytes = this.bufferPoolService.GetBuffer(DENT_LENGTH_BYTES);
            try
            {
                int totalSize = Constants.DentCommandBytes.Length;
                int totalRead = 0;
                // ReadAsync may return fewer bytes than asked, so each phase loops, advancing the
                // offset and shrinking the remainder until the expected count has arrived.
                while (totalSize > 0)
                {
                    int length = await channel.ReadAsync(bytes, totalRead, totalSize);
                    if (length == 0)
                    {
                        return new ListAdbReply();
                    }

                    totalSize -= length;
                    totalRead += length;
                }

                ListAdbReply reply = new ListAdbReply();
                reply.IOSuccess = true;
                reply.IsDentId = ListAdbReply.IsDent(bytes);
                if (!reply.IsDentId)
                {
                    reply.IsDoneId = StatAdbReply.IsDone(bytes);
                    if (!reply.IsDoneId)
                    {
                        reply.IOSuccess = false;
                        reply.Okay = false;
                    }

                    return reply;
                }

                // The header is read into offset 0, overwriting the id bytes already checked. The
                // fields are therefore parsed at offsets 0, 4, 8 and 12. If the pool returns
                // exactly the requested size, this reads 16 bytes; with a 4-byte id the buffer is
                // 20 bytes.
                totalSize = bytes.Length - Constants.DentCommandBytes.Length;
                totalRead = 0;
                while (totalSize > 0)
                {
                    int length = await channel.ReadAsync(bytes, totalRead, totalSize);
                    if (length == 0)
                    {
                        reply.IOSuccess = false;
                        return reply;
                    }

                    totalSize -= length;
                    totalRead += length;
                }

                reply.Mode = (uint)ArrayHelper.Swap32bitFromArray(bytes, 0);
                reply.Size = ArrayHelper.Swap32bitFromArray(bytes, 4);
                reply.Time = ArrayHelper.Swap32bitFromArray(bytes, 8);
                reply.NameLength = ArrayHelper.Swap32bitFromArray(bytes, 12);
                // A declared name length above 10240 bytes is refused before the name array is
                // allocated, so a corrupt header cannot force a large allocation.
                if (reply.NameLength > 10240)
                {
                    reply.IOSuccess = false;
                    return reply;
                }

                byte[] nameBytes = new byte[reply.NameLength];
                totalSize = nameBytes.Length;
                totalRead = 0;
                while (totalSize > 0)
                {
                    int length = await channel.ReadAsync(nameBytes, totalRead, totalSize);
                    if (length == 0)
                    {
                        reply.IOSuccess = false;
                        return reply;
                    }

                    totalSize -= length;
                    totalRead += length;
                }

                // The name bytes are decoded with the same encoding used to build requests.
                reply.Name = Constants.DefaultAdbEncoding.GetString(nameBytes);
                return reply;
            }
            finally
            {
                // The pooled buffer goes back in every path, including the early returns and
                // exceptions.
                this.bufferPoolService.ReturnBuffer(bytes);
            }
        }

        /// <summary>
        /// The release task is discarded, so callers do not wait for it and any failure it raises
        /// is not observed here.
        /// </summary>
        private static void ReleaseSyncChannel(ICommunicationService communicationService, IAdbChannel channel)
        {
            var ignored = communicationService.ReleaseAsync(channel);
        }

        /// <summary>
        /// Reads the whole stat reply in one loop and throws if the stream ends early. Okay
        /// reflects whether the id is a stat reply. Mode, size and time are read at fixed offsets
        /// after the id, whatever that check found.
        /// </summary>
        private async Task<StatAdbReply> ReadStatReplyAsync(IAdbChannel channel)
        {
            var bytes = this.bufferPoolService.GetBuffer(STAT_LENGTH_BYTES);
            try
            {
                int totalSize = bytes.Length;
                int totalRead = 0;
                while (totalSize > 0)
                {
                    int length = await channel.ReadAsync(bytes, totalRead, totalSize);
                    if (length == 0)
                    {
                        throw new InvalidOperationException("The connection closed before the whole STAT reply came");
                    }

                    totalSize -= length;
                    totalRead += length;
                }

                StatAdbReply reply = new StatAdbReply();
                reply.IOSuccess = true;
                reply.Okay = StatAdbReply.IsStat(bytes);
                reply.Mode = (uint)ArrayHelper.Swap32bitFromArray(bytes, Constants.STATRequestBytes.Length);
                reply.Size = ArrayHelper.Swap32bitFromArray(bytes, Constants.STATRequestBytes.Length + 4);
                reply.Time = ArrayHelper.Swap32bitFromArray(bytes, Constants.STATRequestBytes.Length + 8);
                return reply;
            }
            finally
            {
                this.bufferPoolService.ReturnBuffer(bytes);
            }
        }

        /// <summary>
        /// Layout is the stat id, a 32-bit path length written by Swap32bitsToArray, then the path
        /// bytes. With a 4-byte id and a 7-byte path the request is 4 + 4 + 7 = 15 bytes. The byte
        /// count has to match what GetBytesTo writes, or the array is the wrong size.
        /// </summary>
        private static byte[] MakeStatRequest(string path)
        {
            int pathLength = Constants.DefaultAdbEncoding.GetByteCount(path);
            int requestLength = Constants.STATRequestBytes.Length + sizeof(int) + pathLength;
            byte[] data = new byte[requestLength];
            Constants.STATRequestBytes.CopyTo(data, 0);
            ArrayHelper.Swap32bitsToArray(pathLength, data, Constants.STATRequestBytes.Length);
            path.GetBytesTo(data, Constants.STATRequestBytes.Length + sizeof(int));
            return data;
        }

        /// <summary>
        /// Same layout as MakeStatRequest but with the list id. The device replies with a sequence
        /// of entries read by ListViaChannelSyncAsync.
        /// </summary>
        private static byte[] MakeListRequest(string path)
        {
            int pathLength = Constants.DefaultAdbEncoding.GetByteCount(path);
            int requestLength = Constants.ListRequestBytes.Length + sizeof(int) + pathLength;
            byte[] data = new byte[requestLength];
            Constants.ListRequestBytes.CopyTo(data, 0);
            ArrayHelper.Swap32bitsToArray(pathLength, data, Constants.ListRequestBytes.Length);
            path.GetBytesTo(data, Constants.ListRequestBytes.Length + sizeof(int));
            return data;
        }

        /// <summary>
        /// Builds an id followed by one 32-bit value in the same swapped byte order as the length
        /// fields. MakeDirectory uses it with the done id and 0 to close a push.
        /// </summary>
        private static byte[] MakeWrappedData(byte[] command, uint value)
        {
            int len = command.Length;
            byte[] message = new byte[len + sizeof(uint)];
            command.CopyTo(message, 0);
            ArrayHelper.Swap32bitsToArray((int)value, message, len);
            return message;
        }
    }
}
