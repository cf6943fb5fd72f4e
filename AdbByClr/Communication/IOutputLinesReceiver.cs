namespace AdbByClr.Communication
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// Line-based counterpart of IOutputBytesReceiver; CompleteAdding ends the gathering and yields
    /// the overall result.
    /// </summary>
    public interface IOutputLinesReceiver
    {
        void AddLine(string line);

        void AddLines(IEnumerable<string> lines);

        bool Finished { get; }

        /// <summary>
        /// Completed the results gathering, no more data to add after this call
        /// Should be used to perform any closing opereations, for example, flush buffers or close a stream
        /// </summary>
        Task<OperationResult> CompleteAdding();
    }
}
