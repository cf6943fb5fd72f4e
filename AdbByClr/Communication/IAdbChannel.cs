namespace AdbByClr.Communication
{
    using System.Net;
    using System.Threading.Tasks;
    using AdbByClr.Device;
    using System.Threading;

    /// <summary>
    /// One connection that carries adb requests and replies; OpenAsync takes the endpoint to
    /// connect to, and CloseAsync ends the connection.
    /// </summary>
    public interface IAdbChannel
    {
        Task OpenAsync(IPEndPoint address);

        Task<AdbReply> SetDeviceAsync(DeviceInfo deviceInfo);

        Task<int> WriteAsync(byte[] data);

        /// <summary>
        /// Writes part of a buffer: count bytes of data starting at offset.
        /// </summary>
        Task<int> WriteAsync(byte[] data, int offset, int count);

        Task<int> ReadAsync(byte[] data, int offset, int size);

        /// <summary>
        /// Reads the reply adb sends back after a request on this channel.
        /// </summary>
        Task<AdbReply> ReadAdbReplyAsync();

        Task<string> ReadToEndWithLenghtPrefix();

        Task CloseAsync();

        /// <summary>Executes the adb command.</summary>
        /// <param name="command">The command.</param>
        /// <returns>Task&lt;OperationReply&gt;.</returns>
        Task<OperationReply> ExecuteCommandAsync(string command, CancellationToken cancelToken);

        /// <summary>Executes the adb command - very basic results processing.</summary>
        /// <param name="command">The command.</param>
        /// <returns>An instance of CommandResults that contains all results gathered</returns>
        Task<OperationResult> ExecuteCommandAsync(string command, CancellationToken cancelToken, IOutputLinesReceiver linesReceiver);

        /// <summary>Executes a command reading all results straight into an IOutputBytesReceiver.</summary>
        Task<OperationResult> ExecuteCommandGetRawBytesAsync(string command, CancellationToken cancelToken, IOutputBytesReceiver outputReceiver);

        /// <summary>Executes a command intended for interactive console and reads all results straight into an IOutputBytesReceiver.</summary>
        Task<OperationResult> ExecuteInteractiveShellCommandGetRawBytesAsync(string command, CancellationToken cancelToken, IOutputBytesReceiver outputReceiver);
    }
}
