/*
 * Reply type that adds a DeviceId string to an OperationReply. The message-list constructor joins
 * the messages into Message, one per line.
 */
using System.Collections.Generic;
using System.Text;

using AdbByClr.Communication;

namespace AdbByClr.Device {
    public class DeviceIdReply: OperationReply {
        public DeviceIdReply(OperationResult result)
            : base(result) {
        }

        public DeviceIdReply(OperationResult result, IEnumerable<string> messages)
            : base(result, messages) {
            this.OperationResult = result;
            var sb = new StringBuilder();
            foreach (var item in messages) {
                sb.AppendLine(item);
            }
            this.Message = sb.ToString();
        }

        /// <summary>
        /// Neither constructor sets this, so it stays null until the caller assigns it.
        /// </summary>
        public string DeviceId { get; set; }
    }
}
