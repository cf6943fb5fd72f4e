namespace AdbByClr.BufferPoolService
{
    using System.Collections.Concurrent;
    using System.ComponentModel.Composition;

    /// <summary>
    /// Keeps returned buffers by their size and hands them out again
    /// </summary>
    [Export(typeof(IBufferPoolService))]
    public class BuffersPoolService : IBufferPoolService
    {
        private readonly ConcurrentDictionary<int, ConcurrentBag<byte[]>> buffers = new ConcurrentDictionary<int, ConcurrentBag<byte[]>>();

        public byte[] GetBuffer(int bufferSize)
        {
            byte[] buffer;
            if (this.buffers.GetOrAdd(bufferSize, size => new ConcurrentBag<byte[]>()).TryTake(out buffer))
            {
                return buffer;
            }

            return new byte[bufferSize];
        }

        public void ReturnBuffer(byte[] buffer)
        {
            this.buffers.GetOrAdd(buffer.Length, size => new ConcurrentBag<byte[]>()).Add(buffer);
        }
    }
}
