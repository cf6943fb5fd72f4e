/*
 * Gathers shared protocol values: the default adb server endpoint on the loopback address at port
 * 5037, and the UTF-8 encoding used to decode shell output. It also holds the four-letter sync
 * words as strings and as ready-made byte arrays, and the reply texts that
 * OperationResultLinesReceiver looks for in output lines.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;

namespace AdbByClr {
    public static class Constants {

        public static readonly int DefaultAdbPort = 5037;

        /// <summary>
        /// Sync command in service allows to transfer data between device and pc
        /// </summary>
        public static readonly string SyncCommand = "sync:";

        /// <summary>
        /// Response from device in case of success
        /// </summary>
        public static readonly string OkayReply = "OKAY";
        /// <summary>
        /// Encoding.Default turns each of these four ASCII letters into one byte, giving four bytes
        /// that can be written or compared directly.
        /// </summary>
        public static readonly Byte[] OkayReplyBytes = System.Text.Encoding.Default.GetBytes(OkayReply);
        /// <summary>
        /// Response from device in case of fail with error message after 4 symbol length prefix.
        /// </summary>
        public static readonly string FailReply = "FAIL";
        public static readonly Byte[] FailReplyBytes = System.Text.Encoding.Default.GetBytes(FailReply);

        
        public static readonly string STATRequest = "STAT";
        public static readonly Byte[] STATRequestBytes = System.Text.Encoding.Default.GetBytes(STATRequest);

        public static readonly string ListRequest = "LIST";
        public static readonly Byte[] ListRequestBytes = System.Text.Encoding.Default.GetBytes(ListRequest);

        public static readonly string DoneCommand = "DONE";
        public static readonly Byte[] DoneCommandBytes = System.Text.Encoding.Default.GetBytes(DoneCommand);

        public static readonly string DentCommand = "DENT";
        public static readonly Byte[] DentCommandBytes = System.Text.Encoding.Default.GetBytes(DentCommand);

        
        public static readonly IPEndPoint DefaultAdbEndpoint = new IPEndPoint(IPAddress.Loopback, DefaultAdbPort);
        public static readonly System.Text.Encoding DefaultAdbEncoding = Encoding.UTF8;

        
        /// <summary>
        /// Matched as a case-sensitive substring anywhere in a line, and mapped to NotFound like
        /// the next text.
        /// </summary>
        public static readonly string NotFoundText = "not found";

        
        public static readonly string FileOrDirectoryNotFound = "No such file or directory";

        
        public static readonly string PermissionDeniedReplyText = "Permission denied";

        
        /// <summary>
        /// OperationResultLinesReceiver maps this text to PermissionsDenied, the same result as
        /// Permission denied.
        /// </summary>
        public static readonly string AccessDeniedReplyText = "can't change to root";

        
        /// <summary>
        /// Maps to DeviceOffline, and is checked only after the not-found and permission texts.
        /// </summary>
        public static readonly string DeviceOfflineReplyText = "device offline";
    }
}
