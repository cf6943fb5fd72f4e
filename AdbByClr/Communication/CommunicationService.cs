/*
 * Opens TCP channels to the local adb server and uses them either to ask the server to connect a
 * network device or to run interactive shells. CreateChannelAsync opens each channel, and
 * ConnectDeviceAsync sends one connect request on it and closes it when done. Shell channels are
 * bound to a device, switched into an interactive shell and then pooled: CreateShellChannelAsync
 * takes an idle one or builds a new one, and ReleaseShellChannel returns it to that device's
 * queue. Dispose sends an exit command to every pooled shell channel and closes each.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AdbByClr.BufferPoolService;
using AdbByClr.Device;
using AdbByClr.Logging;

namespace AdbByClr.Communication
{
    [Export(typeof(ICommunicationService))]
    public class CommunicationService : IDisposable, ICommunicationService
    {
        #region fields
        private readonly ILogger _logger;
        /// <summary>
        /// Holds one queue of idle shell channels per device; queues are created on first use by
        /// GetShellChannelQueue.
        /// </summary>
        private readonly ConcurrentDictionary<DeviceInfo, ConcurrentQueue<IAdbChannel>> _shellChannelsDictionary;
        private bool _disposed;
        private readonly IBufferPoolService _bufferPool;
        private bool _useSyncChannels;
        #endregion
        #region properties

        /// <summary>
        /// Passed to each AdbChannel built by CreateChannelAsync, so a change affects only channels
        /// created afterwards, not ones already pooled.
        /// </summary>
        public bool UseSyncChannels
        {
            get => _useSyncChannels;
            set => _useSyncChannels = value;
        }
        #endregion
        #region ctors
        [ImportingConstructor]
        public CommunicationService(IBufferPoolService bufferPoolService, [Import(AllowDefault = true)] ILogger logger = null)
        {
            _bufferPool = bufferPoolService;
            _logger = logger;
            // With AllowDefault the import can be null; a NullLogger lets later LogMessage calls
            // run without null checks.
            if (null == _logger)
            {
                _logger = new NullLogger();
            }
            _shellChannelsDictionary = new ConcurrentDictionary<DeviceInfo, ConcurrentQueue<IAdbChannel>>();
        }
        #endregion  
        #region methods

        public async Task<OperationReply> ConnectDeviceAsync(IPEndPoint endpoint)
        {
            var channel = await CreateChannelAsync();
            try
            {
                var connectCommand = string.Format(CommunicationServiceConstants.ConnectCommandRequestText, endpoint.Address.ToString(), endpoint.Port);
                var adbRequest = AdbChannel.CreateAdbRequest(connectCommand);
                await channel.WriteAsync(adbRequest);
                var reply = await channel.ReadAdbReplyAsync();
                // Both a successful read and an OKAY status are required; anything else throws
                // with the server's message.
                if (!(reply.IOSuccess && reply.Okay))
                {
                    throw new AdbException(string.Format(AndroidBridge.ConnectionFailed, reply.Message));
                }

                // The length-prefixed body decides the outcome, so a well-formed reply without the
                // ConnectedTo text returns Failed rather than throwing.
                var adbReply = await channel.ReadToEndWithLenghtPrefix();
                _logger.LogMessage(LogLevel.Verbose, Encoding.UTF8.GetString(adbRequest));
                _logger.LogMessage(LogLevel.Verbose, adbReply);
                if (adbReply.Contains(AndroidBridge.ConnectedTo))
                {
                    return OperationResult.Success;
                }

                return OperationResult.Failed;
            }
            finally
            {
                // Runs on every path, including the throw above, so the one-off channel is always
                // released.
                CloseChannel(channel);
            }
        }

        public virtual async Task ReleaseAsync(IAdbChannel channel)
        {
            await channel.CloseAsync();
        }

        private void CloseChannel(IAdbChannel channel)
        {
            // The release task is not awaited, so this returns before the close finishes and any
            // close error is not seen by the caller.
            var task = ReleaseAsync(channel);
        }

        public virtual async Task<IAdbChannel> CreateChannelAsync()
        {
            // Each call opens a new IPv4 TCP connection to the default adb endpoint.
            ISocket socket = new AdbSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            var channel = new AdbChannel(socket, _bufferPool, UseSyncChannels);
            await channel.OpenAsync(Constants.DefaultAdbEndpoint);
            return channel;
        }

        public async Task<IAdbChannel> CreateShellChannelAsync(DeviceInfo deviceInfo)
        {
            var queue = GetShellChannelQueue(deviceInfo);

            IAdbChannel channel;
            // A queued channel is reused as is, without checking that it is still open; only an
            // empty queue leads to a new channel.
            if (!queue.TryDequeue(out channel))
            {
                channel = await CreateNewShellChannel(deviceInfo);

            }

            return channel;
        }

        /// <summary>
        /// The queue does not check for duplicates, so releasing the same channel twice lets two
        /// later callers dequeue it.
        /// </summary>
        public void ReleaseShellChannel(DeviceInfo deviceInfo, IAdbChannel channel)
        {
            var queue = GetShellChannelQueue(deviceInfo);
            queue.Enqueue(channel);
        }

        private ConcurrentQueue<IAdbChannel> GetShellChannelQueue(DeviceInfo deviceInfo)
        {
            ConcurrentQueue<IAdbChannel> queue;
            // If another thread adds a queue between this lookup and TryAdd, TryAdd fails and the
            // stored queue is read, so all callers share one queue per device.
            if (!this._shellChannelsDictionary.TryGetValue(deviceInfo, out queue))
            {
                queue = new ConcurrentQueue<IAdbChannel>();
                if (!this._shellChannelsDictionary.TryAdd(deviceInfo, queue))
                {
                    queue = this._shellChannelsDictionary[deviceInfo];
                }
            }

            return queue;
        }

        private async Task<IAdbChannel> CreateNewShellChannel(DeviceInfo deviceInfo)
        {
            IAdbChannel channel = await this.CreateChannelAsync();

            // The channel must be bound to the device before the shell starts; on failure it is
            // closed before throwing.
            var setDeviceReply = await channel.SetDeviceAsync(deviceInfo);
            if (!setDeviceReply.IOSuccess || !setDeviceReply.Okay)
            {
                CloseChannel(channel);
                throw new AdbException(string.Format(AndroidBridge.SetDeviceFailed + ". {0}", setDeviceReply.Message));
            }

            var interactiveReceiver = new InteractiveShellBytesReceiver();
            // Only after the shell starts successfully is the channel handed back for use.
            var result = await channel.ExecuteCommandGetRawBytesAsync(CommunicationServiceConstants.StartShellCommand, CancellationToken.None, interactiveReceiver);
            if (result != OperationResult.Success)
            {
                CloseChannel(channel);
                throw new AdbException(string.Format(AndroidBridge.OpenShellFailed + " {0}", result));
            }
            return channel;
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            // A second call does nothing because the flag is set before any channel is touched.
            if (!this._disposed)
            {
                this._disposed = true;
                foreach (var keyWithQueueOfIAdbChannel in _shellChannelsDictionary)
                {
                    foreach (var shellChannel in keyWithQueueOfIAdbChannel.Value)
                    {
                        try
                        {
                            var receiver = new InteractiveShellBytesReceiver();
                            var task = shellChannel.ExecuteInteractiveShellCommandGetRawBytesAsync(CommunicationServiceConstants.ExitShellCommand, CancellationToken.None, receiver);
                            // Waits at most 3000 ms per channel, so with 4 pooled channels Dispose
                            // can block about 12 seconds; a timeout or exception is ignored and
                            // the finally block closes the channel anyway.
                            task.Wait(3000);
                        }
                        catch
                        {
                            //we tried may be we are not able to 
                        }
                        finally
                        {
                            CloseChannel(shellChannel);
                        }
                    }
                }
            }
        }
        #endregion
    }
}
