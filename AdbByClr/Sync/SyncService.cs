/*
 * Copies single files between the local file system and a device through an ADB channel in sync
 * mode. PushFile and PullFile each get a channel from the communication service and prepare it
 * with PrepareChannelForSyncAsync (select the device, then request sync mode). They then exchange
 * frames made of command bytes followed by a 32-bit value, built by the Create*Command helpers and
 * read back by the two reply readers. Each operation borrows one pooled buffer, sized for the
 * largest data frame plus its header, and returns it in a finally block. The channel is also
 * released in a finally block, without awaiting the release.
 */
namespace AdbByClr.Sync
{
    using System;
    using System.ComponentModel.Composition;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using AdbByClr.Communication;
    using AdbByClr.Device;
    using AdbByClr.FileSystem;

    /// <summary>
    /// Exported under both service contracts, so MEF consumers of either interface can import it;
    /// all dependencies arrive through the importing constructor below.
    /// </summary>
    [Export(typeof (ISyncService))]
    [Export(typeof(ISyncFileOperationsSupportService))]
    public class SyncService : ISyncFileOperationsSupportService, ISyncService
    {
        private readonly ICommunicationService communicationService;

        private readonly IFileSystem fileSystem;

        /// <summary>
        /// Source of the transfer buffers; each push or pull borrows one buffer and returns it in a
        /// finally block, so early returns and exceptions do not leak it.
        /// </summary>
        private readonly BufferPoolService.IBufferPoolService bufferPoolService;

        [ImportingConstructor]
        public SyncService(ICommunicationService communicationService, IFileSystem fileSystem, BufferPoolService.IBufferPoolService bufferPoolService)
        {
            this.bufferPoolService = bufferPoolService;
            this.fileSystem = fileSystem;
            this.communicationService = communicationService;
        }

        /// <summary>
        /// Size of buffer that is used to copy streams.
        /// 
        /// NOTE: Data packet may have size upto SyncDataMax byte, so buffer size should be not less than SyncDataMax + prefixes
        /// </summary>
        private static readonly int BufferSize = SyncServiceConstants.SyncBufferSize + SyncServiceConstants.DataCommand.Length + sizeof(int);

        /// <summary>
        /// Checks the local path first and reports a missing path or a directory as a reply rather
        /// than an exception. Then it sends SEND, streams the file as DATA frames, sends DONE with
        /// the file time, checks the device reply and sends QUIT. Plain SyncOperationResult values
        /// are returned where a SyncOperationReply is expected, which relies on a conversion
        /// between the two types. Failures while preparing the channel propagate as
        /// InvalidOperationException.
        /// </summary>
        public async Task<SyncOperationReply> PushFile(DeviceInfo deviceInfo, string localPath, string remotePath, CancellationToken cancelToken, IProgress<int> progress)
        {
            if (!this.fileSystem.Exists(localPath))
            {
                return new SyncOperationReply(SyncOperationResult.NotFound, string.Format(Localized.SyncServiceFilePathDoesntExist, localPath));
            }
            else if (this.fileSystem.IsDirectory(localPath))
            {
                return new SyncOperationReply(SyncOperationResult.NotSupported, Localized.SyncServicePushFolderIsNotSupported);
            }

            // Created outside the try, so the finally below releases the channel even when
            // preparation throws.
            var adbChannel = await this.communicationService.CreateChannelAsync();
            try
            {
                //request device to switch to wanted sync operation mode and wait for reply
                await this.PrepareChannelForSyncAsync(adbChannel, deviceInfo);

                // create SendFile command
                uint fileMode = FileTypeModeHelper.GetMode(FileType.File) | new FilePermissions(FilePermissionsMode.ReadWriteExecuteUser | FilePermissionsMode.ReadWriteExecuteGroup | FilePermissionsMode.ReadWriteExecuteOther).ToUInt();
                // File type bits ORed with read/write/execute for user, group and other; the
                // remote file gets these permissions whatever the local file's attributes are.
                byte[] requestBytes = SyncService.CreateSendFileCommand(remotePath, fileMode);
                await adbChannel.WriteAsync(requestBytes);

                #region DATA ---------------------------
                #region data buffer
                var dataCommand = SyncServiceConstants.DataCommandBytes;
                var dataCommandLenght = dataCommand.Length;
                // Header length of every DATA frame: the command bytes plus a 32-bit payload
                // length. File data is read directly after it, so header and payload go out in one
                // write.
                var dataSectionLenght = dataCommandLenght + sizeof(int);
                byte[] buffer = this.bufferPoolService.GetBuffer(BufferSize);
                #endregion

                #region copy local file to channel
                try
                {
                    // The command bytes are copied once; only the length field is rewritten for
                    // each frame.
                    dataCommand.CopyTo(buffer, 0);
                    using (Stream fileStream = this.fileSystem.Open(localPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        int syncBytesRead = 0;
                        try
                        {
                            do
                            {
                                //1. read data from local file to local buffer 
                                syncBytesRead = await fileStream.ReadAsync(buffer, dataSectionLenght, buffer.Length - dataSectionLenght);
                                // A zero-byte read marks end of file. An empty local file
                                // therefore sends no DATA frame and goes straight to DONE.
                                if (syncBytesRead <= 0)
                                {
                                    break;
                                }

                                // Checked after a read but before the frame is sent. Returning
                                // here skips DONE and QUIT, but the buffer is still returned and
                                // the channel still released by the finally blocks.
                                if (cancelToken.IsCancellationRequested)
                                {
                                    return SyncOperationResult.Canceled;
                                }

                                //2. write header to local buffer 
                                ArrayHelper.Swap32bitsToArray(syncBytesRead, buffer, dataCommandLenght);

                                //3. write local buffer to channel
                                int bytesToSend = syncBytesRead + dataSectionLenght;
                                // The channel may accept fewer bytes than asked, so the offset
                                // advances by each partial write. Example: a 1008-byte frame
                                // written as 500 then 508 bytes takes two calls, the second
                                // starting at offset 500.
                                int bytesWrittenToSocket = 0;
                                while (bytesToSend > 0)
                                {
                                    int syncBytesWrittenToSocket = await adbChannel.WriteAsync(buffer, bytesWrittenToSocket, bytesToSend);
                                    bytesWrittenToSocket += syncBytesWrittenToSocket;
                                    bytesToSend -= syncBytesWrittenToSocket;
                                }

                                //4. report progress
                                progress.Report(syncBytesRead);
                            }
                            while (syncBytesRead > 0);
                        }
                        catch (IOException ex)
                        {
                            // Only IOException from the file read or the channel write in this
                            // loop is turned into ReadError carrying the exception text; other
                            // exception types propagate.
                            return new SyncOperationReply(SyncOperationResult.ReadError, string.Format(Localized.SyncServicePushDataCommandFailed, localPath, remotePath, ex));
                        }
                    }
                }
                finally
                {
                    this.bufferPoolService.ReturnBuffer(buffer);
                }
                #endregion
                #endregion DATA ---------------------------

                #region DONE ---------------------------
                {
                    // write DONE command
                    DateTime lastWriteTime = new FileInfo(localPath).LastWriteTime;
                    // The DONE parameter is the local file's last write time as a Unix epoch
                    // value, truncated to 32 bits.
                    uint timestamp = (uint)lastWriteTime.ToUnixEpoch();

                    byte[] doneCommand = SyncService.CreateCommand(Constants.DoneCommandBytes, timestamp);
                    await adbChannel.WriteAsync(doneCommand);
                }

                // read ADB reply
                var reply = await this.ReadSyncAdbReplyAsync(adbChannel);
                // The device answers DONE with a status reply; a failed read or a non-OKAY status
                // becomes ReadError carrying the device message, if any.
                if (!reply.IOSuccess || !reply.Okay)
                {
                    return new SyncOperationReply(SyncOperationResult.ReadError, string.Format(Localized.SyncServicePushDoneCommandCommandFailed, localPath, remotePath, reply.Message));
                }
                #endregion DONE ---------------------------

                #region QUIT ---------------------------
                {
                    // write QUIT command
                    var requestBytesQuit = SyncService.CreateCommand(SyncServiceConstants.QuitCommandBytes, 0);
                    // QUIT carries a zero parameter, and no reply to it is read before the channel
                    // is released.
                    await adbChannel.WriteAsync(requestBytesQuit);
                }
                #endregion QUIT ---------------------------

                return SyncOperationResult.Success;
            }
            finally
            {
                SyncService.ReleaseChannel(this.communicationService, adbChannel);
            }
        }


        /// <summary>
        /// Reads a fixed header of the OKAY marker length plus a 32-bit length, looping because a
        /// read may return only part of it. A zero-byte read returns a fresh AdbReply with
        /// IOSuccess never set. For FAIL the message body is read as well; any other status comes
        /// back with IOSuccess true, Okay false and no message.
        /// </summary>
        public async Task<AdbReply> ReadSyncAdbReplyAsync(IAdbChannel adbChannel)
        {
            #region Prepare to read reply length
            int lenghtToRead = Constants.OkayReplyBytes.Length + sizeof(int);
            byte[] buffer = new byte[lenghtToRead];
            int bytesToReceive = buffer.Length;
            int bytesReceived = 0;
            #endregion			

            #region Read reply length
            while (bytesToReceive > 0)
            {
                int syncBytesReceived = await adbChannel.ReadAsync(buffer, bytesReceived, bytesToReceive);
                if (syncBytesReceived == 0)
                {
                    return new AdbReply();
                }

                bytesToReceive -= syncBytesReceived;
                bytesReceived += syncBytesReceived;
            }
            #endregion

            #region Fill reply
            AdbReply reply = new AdbReply();
            reply.IOSuccess = true;

            reply.Okay = AdbReply.IsOkay(buffer);
            if (!reply.Okay)
            {
                reply.Fail = AdbReply.IsFail(buffer);
                if (reply.Fail)
                {
                    // The length sits right after the status bytes. Example: a FAIL header whose
                    // length field holds 12 makes the loop below read exactly 12 message bytes.
                    int replyLength = buffer.Swap32bitFromArray(Constants.OkayReplyBytes.Length);
                    buffer = new byte[replyLength];
                    bytesToReceive = buffer.Length;
                    bytesReceived = 0;
                    while (bytesToReceive > 0)
                    {
                        int syncBytesReceived = await adbChannel.ReadAsync(buffer, bytesReceived, bytesToReceive);
                        if (syncBytesReceived == 0)
                        {
                            return new AdbReply();
                        }

                        bytesToReceive -= syncBytesReceived;
                        bytesReceived += syncBytesReceived;
                    }
                    reply.Message = buffer.GetReplyText();
                }
            }
            #endregion
            return reply;
        }


        /// <summary>
        /// Must run before any sync command on a fresh channel. It first selects the device, then
        /// switches the channel to sync mode, and throws InvalidOperationException with the reply
        /// message if either step fails.
        /// </summary>
        public async Task PrepareChannelForSyncAsync(IAdbChannel adbChannel, DeviceInfo deviceInfo)
        {
            //1. set device
            var reply = await adbChannel.SetDeviceAsync(deviceInfo);
            if (!reply.IOSuccess || !reply.Okay)
            {
                throw new InvalidOperationException(string.Format(Localized.SyncServiceChannelWasNotPreparedForSyncOperationTransport, reply.Message));
            }

            //2. send sync command and wait for reply from device
            var syncReply = await this.SendSyncRequestAndReadSyncReplyAsync(adbChannel);
            if (!syncReply.IOSuccess || !syncReply.Okay)
            {
                throw new InvalidOperationException(string.Format(Localized.SyncServiceChannelWasNotPreparedForSyncOperationSync, syncReply.Message));
            }
        }

        /// <summary>
        /// Sends the push file request.
        /// </summary>
        /// <param name="adbChannel">The channel to write to.</param>
        /// <param name="remotePath">The remote path.</param>
        /// <param name="mode">The file mode.</param>
        public async Task SendPushFileRequestAsync(IAdbChannel adbChannel, string remotePath, uint mode)
        {
            // Sends the same SEND frame that PushFile writes first; it reads no reply.
            byte[] requestBytes = SyncService.CreateSendFileCommand(remotePath, mode);
            await adbChannel.WriteAsync(requestBytes);
        }

        /// <summary>
        /// The sync request is sent as an ordinary ADB request, so its answer is read with the
        /// channel's standard reply reader rather than the sync frame readers in this class.
        /// </summary>
        private async Task<AdbReply> SendSyncRequestAndReadSyncReplyAsync(IAdbChannel adbChannel)
        {
            byte[] adbRequest = AdbChannel.CreateAdbRequest(Constants.SyncCommand);
            await adbChannel.WriteAsync(adbRequest);

            AdbReply reply = await adbChannel.ReadAdbReplyAsync();
            return reply;
        }

        /// <summary>
        /// Creates the send file command.
        /// </summary>
        /// <param name="remotePath">The remote path.</param>
        /// <param name="mode">The mode.</param>
        /// <returns></returns>
        private static byte[] CreateSendFileCommand(string remotePath, uint mode)
        {
            // The mode is appended to the path as decimal text after a comma, and the length field
            // covers path and mode together. Example: a 13-byte path with mode 511 adds ",511" (4
            // bytes), so the length field is 17.
            string modeStr = string.Format(",{0}", mode);
            
            int remotePathBytesLenght = Constants.DefaultAdbEncoding.GetByteCount(remotePath);
            int fileMetadataBytesLenght = Constants.DefaultAdbEncoding.GetByteCount(modeStr);

            // Both lengths are counted with DefaultAdbEncoding, so the array is exactly command
            // bytes + 4 + path + mode text.
            int bytesToSendLength = SyncServiceConstants.SendFileCommandBytes.Length + sizeof(int) + remotePathBytesLenght + fileMetadataBytesLenght;
            byte[] bytesToSend = new byte[bytesToSendLength];

            int offset = 0;

            SyncServiceConstants.SendFileCommandBytes.CopyTo(bytesToSend, offset);
            offset += SyncServiceConstants.SendFileCommandBytes.Length;

            ArrayHelper.Swap32bitsToArray(remotePathBytesLenght + fileMetadataBytesLenght, bytesToSend, offset);
            offset += sizeof(int);

            // GetBytesTo returns the count it wrote, which moves the offset to where the mode text
            // begins.
            offset += remotePath.GetBytesTo(bytesToSend, offset);

            modeStr.GetBytesTo(bytesToSend, offset);

            return bytesToSend;
        }

        /// <summary>
        /// Creates the bytes of a command followed by its parameter.
        /// </summary>
        /// <param name="commandBytes">The command bytes.</param>
        /// <param name="commandParameter">The command parameter.</param>
        /// <returns></returns>
        private static byte[] CreateCommand(byte[] commandBytes, uint commandParameter)
        {
            // Layout shared by DONE and QUIT: the command bytes, then the parameter as a 32-bit
            // value directly after them.
            int commandLength = commandBytes.Length;

            byte[] command = new byte[commandLength + sizeof(int)];

            commandBytes.CopyTo(command, 0);

            ArrayHelper.Swap32bitsToArray((int)commandParameter, command, commandLength);

            return command;
        }

        /// <summary>
        /// Sends RECV and then reads frames until the device reports done, writing each DATA
        /// payload to the local file. The local file is created or truncated before any data
        /// arrives and is opened without sharing. A cancellation or error therefore leaves an empty
        /// or partial file behind.
        /// </summary>
        public async Task<SyncOperationReply> PullFile(DeviceInfo deviceInfo, string remotePath, string localPath, CancellationToken cancelToken, IProgress<int> progress)
        {
            // Acquire a channel
            var adbChannel = await this.communicationService.CreateChannelAsync();
            try
            {
                //request device to switch to wanted sync operation mode and wait for reply
                await this.PrepareChannelForSyncAsync(adbChannel, deviceInfo);

                // write RECV command
                byte[] requestBytes = SyncService.CreateReceiveFileCommand(remotePath);
                await adbChannel.WriteAsync(requestBytes);

                // Placeholder only; the loop condition overwrites it with the first frame read
                // before it is used.
                var syncReply = SyncAdbReply.CreateFrom(Constants.OkayReplyBytes);

                byte[] buffer = this.bufferPoolService.GetBuffer(BufferSize);

                try
                {
                    using (Stream fs = this.fileSystem.Open(localPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // Each pass reads one frame header; a done frame ends the loop and leads
                        // to Success.
                        while (!(syncReply = await this.ReadSyncReplyAsync(adbChannel)).IsDone)
                        {
                            if (cancelToken.IsCancellationRequested)
                            {
                                return SyncOperationResult.Canceled;
                            }

                            // A failed header read or any frame that is neither done nor data ends
                            // the pull with ReadError; no failure message is read from the channel
                            // here.
                            if (!syncReply.IOSuccess || !syncReply.IsData)
                            {
                                return SyncOperationResult.ReadError;
                            }

                            // Download the file in blocks of SYNC_DATA_MAX
                            var size = syncReply.DataLength.Value;

                            // The payload is read straight into the pooled buffer at offset 0, so
                            // a frame may not exceed the buffer size. A frame can arrive over
                            // several reads. Example: a 64-byte payload read as 40 then 24 bytes
                            // is written and reported twice.
                            while (size > 0)
                            {
                                // Download data
                                var blockSize = await adbChannel.ReadAsync(buffer, 0, size);
                                // The channel closed in the middle of a payload, so the file is
                                // incomplete.
                                if (blockSize == 0)
                                {
                                    return SyncOperationResult.ReadError;
                                }

                                // Write file
                                await fs.WriteAsync(buffer, 0, blockSize);

                                // Callback
                                progress.Report(blockSize);

                                // Update size
                                size -= blockSize;

                                // Checked between chunks as well as between frames, so a large
                                // frame can be interrupted partway; bytes already written stay in
                                // the local file.
                                if (cancelToken.IsCancellationRequested)
                                {
                                    return SyncOperationResult.Canceled;
                                }
                            }
                        }
                    }
                }
                catch (IOException ex)
                {
                    // IOException from opening or writing the local file, or from the channel
                    // reads inside this block, becomes ReadError with the exception text.
                    return new SyncOperationReply(SyncOperationResult.ReadError, string.Format(Localized.SyncServicePullRecvCommandFailed, remotePath, localPath, ex));
                }
                finally
                {
                    this.bufferPoolService.ReturnBuffer(buffer);
                }

                // Reached only after a done frame. Unlike a push, no QUIT is sent before the
                // channel is released.
                return SyncOperationResult.Success;
            }
            finally
            {
                SyncService.ReleaseChannel(this.communicationService, adbChannel);
            }
        }


        /// <summary>
        /// Creates the receive file command bytes.
        /// </summary>
        /// <param name="remotePath">The remote path.</param>
        /// <returns></returns>
        private static byte[] CreateReceiveFileCommand(string remotePath)
        {
            // Layout: the RECV command bytes, the 32-bit byte length of the path, then the path.
            // The offsets below use the SEND command's length, so this layout holds only while
            // both command markers have the same length.
            byte[] receiveFileCommandBytes = SyncServiceConstants.ReceiveFileCommandBytes;
            int bytesLength = Constants.DefaultAdbEncoding.GetByteCount(remotePath);

            byte[] fileNameCommand = new byte[SyncServiceConstants.ReceiveFileCommand.Length + sizeof(int) + bytesLength];

            receiveFileCommandBytes.CopyTo(fileNameCommand, 0);
            ArrayHelper.Swap32bitsToArray(bytesLength, fileNameCommand, SyncServiceConstants.SendFileCommandBytes.Length);
            remotePath.GetBytesTo(fileNameCommand, SyncServiceConstants.SendFileCommandBytes.Length + sizeof(int));

            return fileNameCommand;
        }

        /// <summary>
        /// Reads one sync frame header, sized as the DATA command plus a 32-bit length, looping
        /// over partial reads. A zero-byte read yields an empty SyncAdbReply; otherwise
        /// SyncAdbReply.CreateFrom interprets the header, giving the IsDone, IsData and DataLength
        /// values that PullFile uses.
        /// </summary>
        private async Task<SyncAdbReply> ReadSyncReplyAsync(IAdbChannel adbChannel)
        {
            #region prepare to read reply length
            int lenghtToRead = SyncServiceConstants.DataCommandBytes.Length + sizeof(int);
            byte[] buffer = new byte[lenghtToRead];
            int bytesToReceive = buffer.Length;
            int bytesReceived = 0;
            #endregion			

            #region Read reply length
            while (bytesToReceive > 0)
            {
                var syncBytesReceived = await adbChannel.ReadAsync(buffer, bytesReceived, bytesToReceive);
                if (syncBytesReceived == 0)
                {
                    return new SyncAdbReply();
                }

                bytesToReceive -= syncBytesReceived;
                bytesReceived += syncBytesReceived;
            }
            #endregion

            #region Create fill reply
            SyncAdbReply reply = SyncAdbReply.CreateFrom(buffer);
            #endregion
            return reply;
        }

        private static void ReleaseChannel(ICommunicationService communicationService, IAdbChannel adbChannel)
        {
            #pragma warning disable 4014 
            communicationService.ReleaseAsync(adbChannel);
            #pragma warning restore 4014 
        }
    }
}
