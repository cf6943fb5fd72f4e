/*
 * Shared values for the file sync protocol: a 65536-byte buffer size and the four-letter SEND,
 * DATA, QUIT and RECV command names, each also kept as a byte array.
 */
namespace AdbByClr.Sync
{
    using System.Text;

    public static class SyncServiceConstants
    {
        public static readonly int SyncBufferSize = 65536;

        public static readonly string SendFileCommand = "SEND";
        public static readonly string DataCommand = "DATA";
        public static readonly string QuitCommand = "QUIT";
        public static readonly string ReceiveFileCommand = "RECV";

        /// <summary>
        /// Built once at type initialization using Encoding.Default, the platform's default
        /// encoding.
        /// </summary>
        public static readonly byte[] SendFileCommandBytes = Encoding.Default.GetBytes(SendFileCommand);
        public static readonly byte[] ReceiveFileCommandBytes = Encoding.Default.GetBytes(ReceiveFileCommand);
        public static readonly byte[] DataCommandBytes = Encoding.Default.GetBytes(DataCommand);
        public static readonly byte[] QuitCommandBytes = Encoding.Default.GetBytes(QuitCommand);
    }
}
