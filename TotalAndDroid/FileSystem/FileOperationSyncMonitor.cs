/*
 * Turns per-chunk work counts from a transfer into percentages for the host's progress callback.
 * When that callback returns true, it cancels the shared token source. The total comes from the
 * constructor or from a later SetTotalWork call. Each Report adds to a running sum, so callers
 * must pass increments rather than cumulative values.
 */
namespace TotalAndDroid.FileSystem {
    using System;
    using System.Threading;
    using AdbByClr.Device;
    using TotalByClr.Server.Interface;

    /// <summary>
    /// Reports the progress of a file transfer to the host and cancels it on request.
    /// </summary>
    public class FileOperationSyncMonitor : ITotalProgress<int>, IProgress<int> {
        private readonly string target;
        private readonly string source;
        private readonly ProgressCallback progressCallback;
        private long totalWork;
        private readonly CancellationTokenSource cancelTokenSource;
        private long doneWork;

        public FileOperationSyncMonitor(string source, string target, long totalWork, CancellationTokenSource cancelTokenSource, ProgressCallback progressCallback) {
            this.cancelTokenSource = cancelTokenSource;
            this.totalWork = totalWork;
            this.progressCallback = progressCallback;
            this.source = source;
            this.target = target;
        }

        /// <summary>
        /// This setter takes an int, so a total above int.MaxValue can only be supplied through the
        /// constructor.
        /// </summary>
        public void SetTotalWork(int totalWork) {
            this.totalWork = totalWork;
        }

        public void Report(int work) {
            // A zero total would divide by zero below, so it reports 100 percent without adding to
            // the sum. The callback's abort result is ignored here.
            if (totalWork == 0L) {
                progressCallback(source, target, 100);
                return;
            }
            doneWork += work;
            // The product is computed in long, so large byte counts do not overflow int before
            // dividing. For example, doneWork 100 and totalWork 400 gives 10000 / 400 = 25.
            int percent = (int)(doneWork * 100L / totalWork);
            bool aborted = progressCallback(source, target, percent);
            if (aborted) {
                cancelTokenSource.Cancel();
            }
        }
    }
}
