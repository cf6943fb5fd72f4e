/*
 * Disposable contract that creates and releases adb channels, including per-device shell channels
 * released synchronously, connects a device at an IP endpoint, and exposes a UseSyncChannels
 * switch.
 */
namespace AdbByClr.Communication
{
    using System;
    using System.Net;
    using System.Threading.Tasks;

    using AdbByClr.Device;

    public interface ICommunicationService : IDisposable
    {
        bool UseSyncChannels { get; set; }

        Task<IAdbChannel> CreateChannelAsync();

        Task ReleaseAsync(IAdbChannel channel);

        Task<OperationReply> ConnectDeviceAsync(IPEndPoint endpoint);

        void ReleaseShellChannel(DeviceInfo deviceInfo, IAdbChannel channel);

        Task<IAdbChannel> CreateShellChannelAsync(DeviceInfo deviceInfo);
    }
}
