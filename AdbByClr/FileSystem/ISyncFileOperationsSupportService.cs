namespace AdbByClr.FileSystem
{
    using System.Threading.Tasks;
    using AdbByClr.Communication;
    using AdbByClr.Device;

    /// <summary>
    /// Prepare the channel before sending a push request; once in sync mode, replies are read with
    /// ReadSyncAdbReplyAsync and not with the channel's ReadAdbReplyAsync.
    /// </summary>
    public interface ISyncFileOperationsSupportService
    {
        /// <summary>
        /// Prepares a device transport for FILE SYNC operations such as push(send), and pull(recv)
        /// </summary>
        Task PrepareChannelForSyncAsync(IAdbChannel adbChannel, DeviceInfo deviceInfo);

        /// <summary>
        /// Sends a Open request (SEND command) to the target device (remote path)
        /// </summary>
        Task SendPushFileRequestAsync(IAdbChannel adbChannel, string remotePath, uint mode);

        /// <summary>
        /// Reads a sync operation reply, which is different from the reply returned by the command
        /// </summary>
        Task<AdbReply> ReadSyncAdbReplyAsync(IAdbChannel adbChannel);
    }
}
