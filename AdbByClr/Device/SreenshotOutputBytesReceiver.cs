namespace AdbByClr.Device
{
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    using AdbByClr.Communication;

    /// <summary>
    /// Reads the reply of the framebuffer: service: a header of 13 little-endian uint32
    /// (version, bpp, size, width, height, red/blue/green/alpha offset and length), then size bytes of pixels
    /// </summary>
    public class SreenshotOutputBytesReceiver : IOutputBytesReceiver
    {
        /// <summary>
        /// 13 fields of 4 bytes each make 52 header bytes.
        /// </summary>
        private const int HeaderLength = 13 * 4;

        private readonly CancellationToken cancelToken;
        private readonly ITotalProgress<int> progress;
        private readonly byte[] header = new byte[HeaderLength];
        /// <summary>
        /// The header may arrive split across several AddOutput calls. This counts the header bytes
        /// received so far.
        /// </summary>
        private int headerRead;
        private int size;

        public SreenshotOutputBytesReceiver(CancellationToken cancelToken, ITotalProgress<int> progress)
        {
            this.cancelToken = cancelToken;
            this.progress = progress;
            this.Buffer = new MemoryStream();
        }

        public uint Width { get; private set; }

        public uint Height { get; private set; }

        public MemoryStream Buffer { get; private set; }

        public bool Finished
        {
            get
            {
                // Cancellation counts as finished so the reader stops. Otherwise it is finished
                // once the header is complete and at least size pixel bytes are buffered.
                return this.cancelToken.IsCancellationRequested || (this.headerRead == HeaderLength && this.Buffer.Length >= this.size);
            }
        }

        public void AddOutput(byte[] data, int offset, int length)
        {
            // The header is filled first. A chunk can end inside the header or carry both the
            // header's tail and pixels. With 40 header bytes already read, a 100-byte chunk gives
            // 12 bytes to the header and 88 to Buffer.
            int headerPart = System.Math.Min(length, HeaderLength - this.headerRead);
            System.Array.Copy(data, offset, this.header, this.headerRead, headerPart);
            this.headerRead += headerPart;
            // headerPart > 0 makes the fields parse only once, on the chunk that completes the
            // header.
            if (headerPart > 0 && this.headerRead == HeaderLength)
            {
                // Offsets 8, 12 and 16 are the third, fourth and fifth fields: size, width and
                // height.
                this.size = this.header.Swap32bitFromArray(8);
                this.Width = (uint)this.header.Swap32bitFromArray(12);
                this.Height = (uint)this.header.Swap32bitFromArray(16);
                // Total work counts pixel bytes only, so header bytes never appear in progress.
                this.progress.SetTotalWork(this.size);
            }

            int pixels = length - headerPart;
            if (pixels > 0)
            {
                this.Buffer.Write(data, offset + headerPart, pixels);
                this.progress.Report(pixels);
            }
        }

        public Task<OperationResult> CompleteAdding()
        {
            // Cancellation takes precedence. A stream that ended before size bytes arrived is
            // Failed.
            return Task.FromResult(this.cancelToken.IsCancellationRequested ? OperationResult.Canceled : this.Finished ? OperationResult.Success : OperationResult.Failed);
        }
    }
}
