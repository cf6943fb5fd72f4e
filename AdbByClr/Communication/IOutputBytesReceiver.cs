namespace AdbByClr.Communication
{
    using System.Threading.Tasks;

    public interface IOutputBytesReceiver
    {
        /// <summary>
        /// Receives a slice of data: length bytes starting at offset.
        /// </summary>
        void AddOutput(byte[] data, int offset, int length);

        bool Finished { get; }

        /// <summary>
        /// Completed the results gathering, no more data to add after this call
        /// Should be used to perform any closing opereations, for example, flush buffers or close a stream
        /// </summary>
        Task<OperationResult> CompleteAdding();
    }
}
