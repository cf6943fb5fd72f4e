/*
 * Talks to an ADB server over a single socket using the ADB host wire format. Each request is four
 * uppercase hex digits giving the byte count, then the command text, and each reply starts with a
 * four-byte status checked by AdbReply.IsOkay. Every socket operation takes one of two paths fixed
 * at construction: Begin/End calls wrapped as tasks, or blocking calls. Callers open the channel,
 * select a device with SetDeviceAsync, then run commands. ExecuteCommandGetRawBytesAsync sends a
 * framed request, requires an okay status, then feeds the output through a pooled buffer into a
 * receiver until the receiver finishes, the socket returns zero bytes, or cancellation is seen.
 */
namespace AdbByClr.Communication
{
    using AdbByClr.BufferPoolService;
    using AdbByClr.Device;
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Requests and replies share one connection in strict sequence, so each command's status reply
    /// has to be read fully before the next request is written.
    /// </summary>
    public class AdbChannel : IAdbChannel
    {
        private readonly BufferPoolService.IBufferPoolService bufferPoolService;
        /// <summary>
        /// When true, every I/O method calls the blocking socket method inside the async method, so
        /// the returned task is already complete and the caller's thread does the waiting.
        /// </summary>
        private readonly bool useSyncChannels;

        public AdbChannel(ISocket socket, IBufferPoolService bufferPoolService, bool useSyncChannels = false)
        {
            this.useSyncChannels = useSyncChannels;

            this.bufferPoolService = bufferPoolService;
            this.socket = socket;
        }

        /// <summary>
        /// The connection every read and write below goes through.
        /// </summary>
        private readonly ISocket socket;

        /// <summary>
        /// With serial "abc" the request becomes "host:transport:abc", 18 bytes, which is framed as
        /// "0012host:transport:abc".
        /// </summary>
        private static readonly string HostTransportString = "host:transport:";
        #region IAdbChannel implementation

        /// <summary>
        /// Any failure comes back in the AdbReply with IOSuccess or Okay false and a possible
        /// message; no exception is raised here for a refused device.
        /// </summary>
        public async Task<AdbReply> SetDeviceAsync(DeviceInfo deviceInfo)
        {
            // Select the target device
            string request = HostTransportString + deviceInfo.SerialNumber;

            byte[] data = CreateAdbRequest(request);
            await this.WriteAsync(data).ConfigureAwait(false);

            return await this.ReadAdbReplyAsync().ConfigureAwait(false);
        }

        #endregion

        #region IChannel implementation

        public async Task OpenAsync(IPEndPoint address)
        {
            if (!this.useSyncChannels)
            {
                // FromAsync pairs BeginConnect with the end method, so a connection error raised
                // by EndConnect surfaces when this task is awaited.
                await Task.Factory.FromAsync(
                    (callback, objectState) => this.socket.BeginConnect(address, callback, objectState),
                    this.socketOpenEndAction,
                    null).ConfigureAwait(false);
            }
            else
            {
                this.socket.Connect(address);
            }
        }

        /// <summary>
        /// Used as the end method for FromAsync; it completes the pending connect and rethrows any
        /// connect error.
        /// </summary>
        private void socketOpenEndAction(IAsyncResult asyncResult)
        {
            this.socket.EndConnect(asyncResult);
        }

        public async Task CloseAsync()
        {
            if (!this.useSyncChannels)
            {
                // Passing false to BeginDisconnect means the socket is not kept for reuse after
                // the disconnect.
                await Task.Factory.FromAsync(
                    (callback, objectState) => this.socket.BeginDisconnect(false, callback, objectState),
                    this.socket.EndDisconnect,
                    null).ConfigureAwait(false);
            }
            else
            {
                this.socket.Disconnect(false);
            }
        }

        /// <summary>
        /// Returns the byte count reported by EndSend or Send for the requested slice of data.
        /// </summary>
        public async Task<int> WriteAsync(byte[] data, int offset, int count)
        {
            if (!this.useSyncChannels)
            {
                return await Task.Factory.FromAsync(
                    (callback, objectState) => this.socket.BeginSend(data, offset, count, SocketFlags.None, callback, objectState),
                    this.socket.EndSend,
                    null).ConfigureAwait(false);
            }
            return this.socket.Send(data, offset, count, SocketFlags.None);
        }

        /// <summary>
        /// Same as the slice overload but always sends the whole array, which is how every framed
        /// request and shell line is written.
        /// </summary>
        public async Task<int> WriteAsync(byte[] data)
        {
            if (!this.useSyncChannels)
            {
                return await Task.Factory.FromAsync(
                    (callback, objectState) => this.socket.BeginSend(data, 0, data.Length, SocketFlags.None, callback, objectState),
                    this.socket.EndSend,
                    null).ConfigureAwait(false);
            }
            else
            {
                return this.socket.Send(data, 0, data.Length, SocketFlags.None);
            }
        }

        /// <summary>
        /// A single receive may return fewer bytes than size, and zero means the peer closed the
        /// connection, so callers loop until they have what they need.
        /// </summary>
        public async Task<int> ReadAsync(byte[] data, int offset, int size)
        {
            if (!this.useSyncChannels)
            {
                return await Task.Factory.FromAsync(
                    (callback, objectState) => this.socket.BeginReceive(data, offset, size, SocketFlags.None, callback, objectState),
                    this.socket.EndReceive,
                    null).ConfigureAwait(false);
            }
            else
            {
                return this.socket.Receive(data, offset, size, SocketFlags.None);
            }
                    
        }

        public async Task<AdbReply> ReadAdbReplyAsync()
        {
            // The status is exactly four bytes, but TCP may deliver them in pieces; with reads of
            // 1 then 3 bytes, index goes 0→1→4 and length 4→3→0.
            byte[] data = new byte[4];
            int length = data.Length;
            int index = 0;

            while (length > 0)
            {
                int read = await this.ReadAsync(data, index, length).ConfigureAwait(false);
                if (read == 0)
                {
                    // the connection closed before the whole reply came
                    return new AdbReply();
                }

                length -= read;
                index += read;
            }

            // IOSuccess is set only once all four status bytes have arrived; the early return
            // above leaves the reply at its defaults.
            AdbReply reply = new AdbReply();
            reply.IOSuccess = true;
            reply.Okay = AdbReply.IsOkay(data);
            // A non-okay status is followed by a length-prefixed message, which is read so the
            // caller can see the reason.
            if (!reply.Okay)
            {
                // The target device might send more information that may be useful
                // to check what went wrong.
                reply.Message = await this.ReadToEndWithLenghtPrefix().ConfigureAwait(false);
            }

            return reply;
        }

        /// <summary>
        /// Reads four ASCII hex digits giving a length, then that many bytes; for example "000C"
        /// parses to 12 and 12 message bytes follow.
        /// </summary>
        public async Task<string> ReadToEndWithLenghtPrefix()
        {
            string res = "";

            byte[] reply = new byte[4];
            int length = reply.Length;
            int index = 0;

            while (length > 0)
            {
                int read = await this.ReadAsync(reply, index, length).ConfigureAwait(false);
                if (read == 0)
                {
                    // The connection closed before the length was complete, so an empty string is
                    // returned instead of an error.
                    return res;
                }

                length -= read;
                index += read;
            }

            string hexLength = AdbChannel.DefaultAdbEncodingGetString(reply);
            // int.Parse throws a FormatException if the four bytes are not hex digits.
            int len = int.Parse(hexLength, System.Globalization.NumberStyles.HexNumber);

            // A zero length means no message body follows.
            if (len == 0)
            {
                return res;
            }

            byte[] fullMessage = new byte[len];

            length = fullMessage.Length;
            // The first read may return the whole body at once, which the fast path below returns
            // directly.
            int count = await this.ReadAsync(fullMessage, 0, length).ConfigureAwait(false);

            if (count == fullMessage.Length)
            {
                return AdbChannel.DefaultAdbEncodingGetString(fullMessage);
            }

            // The builder gets capacity len so the appended chunks rarely need to grow it.
            StringBuilder message = new StringBuilder(AdbChannel.DefaultAdbEncodingGetString(fullMessage, 0, count), len);
            int offset = count;
            len -= count;

            // The rest is read into the same array at increasing offsets; if the peer closes
            // early, whatever text arrived so far is returned.
            while (len > 0)
            {
                count = await this.ReadAsync(fullMessage, offset, len).ConfigureAwait(false);
                if (count == 0)
                {
                    break;
                }

                message.Append(AdbChannel.DefaultAdbEncodingGetString(fullMessage, offset, count));
                len -= count;
                offset += count;
            }

            return message.ToString();
        }
        #endregion

        /// <summary>
        /// The prefix counts encoded bytes, not characters, so the header matches what goes on the
        /// wire; "shell:ls" is 8 bytes and becomes "0008shell:ls".
        /// </summary>
        public static byte[] CreateAdbRequest(string command)
        {
            byte[] data = new byte[0];

            int byteCount = Constants.DefaultAdbEncoding.GetByteCount(command);
            command = string.Format(
                    "{0}{1}",
                    byteCount.ToString("X4"),
                    command);
            try
            {
                // no BOM when appending
                data = Constants.DefaultAdbEncoding.GetBytes(command);
            }
            catch (EncoderFallbackException encodingEx)
            {
                // Text the encoding cannot represent is reported as an InvalidOperationException,
                // with the encoder failure kept as the inner exception.
                throw new InvalidOperationException("Invalid CommandText.", encodingEx);
            }
            return data;
        }

        /// <summary>
        /// Produces an unframed, newline-terminated line, as typed into an open shell, with no
        /// length prefix.
        /// </summary>
        private static byte[] DefaultAdbEncodingGetLineBytes(string command)
        {
            byte[] data = new byte[0];
            command = string.Format(
                "{0}\n",
                command);

            try
            {
                data = Constants.DefaultAdbEncoding.GetBytes(command);
            }
            catch (EncoderFallbackException encodingEx)
            {
                throw new InvalidOperationException("Invalid CommandText.", encodingEx);
            }

            return data;
        }

        #region ADB Shell Commands

        /// <summary>
        /// Executes a shell command on the device
        /// blocking until the given CancellationToken signals cancellation
        /// or the shell stream is closed (when the shell command completes)
        /// </summary>
        /// <param name="command">The command to execute</param>
        /// <param name="cancelToken">The CancellationToken to use for cancelling the operation</param>
        /// <param name="linesReceiver">
        /// The receiver for output lines (each output line will be split if after ReadToEnd()
        /// using the default line seperator. To retain newlines use a ByteArrayToStringReceiver)
        /// </param>
        /// <returns>Task-wrapped operation result</returns>
        public async Task<OperationResult> ExecuteCommandAsync(
            string command, CancellationToken cancelToken, IOutputLinesReceiver linesReceiver)
        {
            // The bytes receiver splits the raw output into lines and passes them to
            // linesReceiver.
            OutputBytesReceiver receiver = new OutputBytesReceiver(linesReceiver);
            return await this.ExecuteCommandGetRawBytesAsync(
                command, cancelToken, receiver).ConfigureAwait(false);
        }

        /// <summary>
        /// Executes a shell command on the device
        /// returning all stdout and stderr output in a List of lines
        /// blocking until the given CancellationToken signals cancellation
        /// or the shell stream is closed (when the shell command completes)
        /// </summary>
        /// <param name="command">The command to execute</param>
        /// <param name="cancelToken">The CancellationToken to use for cancelling the operation</param>
        /// <returns>Task-wrapped operation result, stdout and stderr output and exit code</returns>
        public async Task<OperationReply> ExecuteCommandAsync(string command, CancellationToken cancelToken)
        {
            // Collects every output line in memory so it can be returned with the result.
            OperationResultLinesReceiver linesReceiver = new OperationResultLinesReceiver();

            OutputBytesReceiver receiver = new OutputBytesReceiver(linesReceiver);
            OperationResult execResult = await this.ExecuteCommandGetRawBytesAsync(
                command, cancelToken, receiver).ConfigureAwait(false);

            // The lines are read after the whole command has finished, so the list is complete
            // unless the command was canceled.
            return new OperationReply(execResult, linesReceiver.Lines);
        }

        #endregion

        /// <summary>
        /// Without a receiver, the method returns once the okay status arrives and leaves any
        /// output unread on the socket.
        /// </summary>
        public async Task<OperationResult> ExecuteCommandGetRawBytesAsync(
            string command, CancellationToken cancelToken, IOutputBytesReceiver outputReceiver = null)
        {
            byte[] data = CreateAdbRequest(command);

            await this.WriteAsync(data).ConfigureAwait(false);

            AdbReply reply = await this.ReadAdbReplyAsync().ConfigureAwait(false);
            // Both a dropped connection and a refused command end up here, and the exception text
            // includes the server's message if one was read.
            if (!reply.IOSuccess || !reply.Okay)
            {
                throw new InvalidOperationException(
                    string.Format(
                            "An error occured trying to execute the command '{0}'. ",
                            reply.Message));
            }

            if (outputReceiver == null)
            {
                return OperationResult.Success;
            }

            OperationResult result = OperationResult.Unknown;

            // The pooled buffer is returned in the finally block on every exit path, including
            // cancellation and exceptions.
            byte[] buffer = this.bufferPoolService.GetBuffer(4096);
            try
            {
                int count;
                while (true)
                {
                    count = await this.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    // AddOutput also gets the zero-length read, so the receiver sees the end of
                    // the stream before the loop ends.
                    outputReceiver.AddOutput(buffer, 0, count);
                    if (outputReceiver.Finished)
                    {
                        break;
                    }

                    // Cancellation is checked only between reads; a read that is waiting for data
                    // does not see the token until data or end of stream arrives.
                    if (cancelToken.IsCancellationRequested)
                    {
                        // Canceled is the value returned, even though the finally block still
                        // completes the receiver and assigns its result to the local.
                        return OperationResult.Canceled;
                    }

                    if (count == 0)
                    {
                        // ReadBytes returns 0 when the stream finished
                        break;
                    }
                }
            }
            finally
            {
                // Blocks on the receiver's completion task so the buffer is returned only after
                // the receiver has finished with the output.
                result = outputReceiver.CompleteAdding().Result;

                // return the buffer
                this.bufferPoolService.ReturnBuffer(buffer);
            }

            return result;
        }

        /// <summary>
        /// Writes one newline-terminated line into an already open shell and reads no status reply;
        /// output is read until the receiver reports Finished.
        /// </summary>
        public async Task<OperationResult> ExecuteInteractiveShellCommandGetRawBytesAsync(
            string command, CancellationToken cancelToken, IOutputBytesReceiver outputBytesReceiver)
        {
            byte[] data = AdbChannel.DefaultAdbEncodingGetLineBytes(command);

            await this.WriteAsync(data).ConfigureAwait(false);

            OperationResult result = OperationResult.Unknown;

            // Same 4096-byte pooled buffer pattern as the non-interactive path, returned in the
            // finally block.
            byte[] buffer = this.bufferPoolService.GetBuffer(4096);

            try
            {
                int count;
                while (true)
                {
                    // Zero bytes here means the shell stream closed, and that is handled as a
                    // failure below, not as a normal end.
                    count = await this.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    outputBytesReceiver.AddOutput(buffer, 0, count);
                    if (outputBytesReceiver.Finished)
                    {
                        break;
                    }

                    if (cancelToken.IsCancellationRequested)
                    {
                        return OperationResult.Canceled;
                    }

                    if (count == 0)
                    {
                        // the shell ended before its prompt came back
                        return OperationResult.Failed;
                    }
                }
            }
            finally
            {
                // As above, the receiver is completed and the buffer returned even on the Canceled
                // and Failed returns, whose values are not changed by this assignment.
                result = outputBytesReceiver.CompleteAdding().Result;

                // return the buffer
                this.bufferPoolService.ReturnBuffer(buffer);
            }

            return result;
        }

        /// <summary>
        /// Turns bytes the encoding cannot decode into an InvalidOperationException, keeping the
        /// decoder failure as the inner exception.
        /// </summary>
        private static string DefaultAdbEncodingGetString(byte[] bytes)
        {
            string result = string.Empty;

            try
            {
                result = Constants.DefaultAdbEncoding.GetString(bytes);
            }
            catch (DecoderFallbackException decodingEx)
            {
                throw new InvalidOperationException("Invalid response data.", decodingEx);
            }

            return result;
        }

        /// <summary>
        /// Same conversion for a slice of the array, used when a message arrives across several
        /// reads.
        /// </summary>
        private static string DefaultAdbEncodingGetString(byte[] bytes, int offset, int count)
        {
            string result = string.Empty;

            try
            {
                result = Constants.DefaultAdbEncoding.GetString(bytes, offset, count);
            }
            catch (DecoderFallbackException decodingEx)
            {
                throw new InvalidOperationException("Invalid response data.", decodingEx);
            }

            return result;
        }
    }
}
