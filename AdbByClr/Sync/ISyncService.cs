/*
 * Device file-copy contract: PushFile sends a local file to a remote path and PullFile copies a
 * remote file to a local path, both taking a cancellation token and reporting int progress.
 */
namespace AdbByClr.Sync
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using AdbByClr.Device;

    public interface ISyncService
    {
        Task<SyncOperationReply> PushFile(DeviceInfo deviceInfo, string localPath, string remotePath, CancellationToken cancelToken, IProgress<int> progress);

        Task<SyncOperationReply> PullFile(DeviceInfo deviceInfo, string remotePath, string localPath, CancellationToken cancelToken, IProgress<int> progress);
    }
}
