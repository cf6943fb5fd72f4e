/*
 * Reply that carries an image as raw bytes together with its width and height, on top of the usual
 * result and message. Message lists are joined one per line, as in OperationReply.
 */
using System.Collections.Generic;
using System.Text;

using AdbByClr.Communication;

namespace AdbByClr.Device {
    public class DeviceImageReply: OperationReply {
        public DeviceImageReply(OperationResult result)
            : base(result) {
        }

        public DeviceImageReply(OperationResult result, string message)
            : base(result, message) {
        }

        public DeviceImageReply(OperationResult result, IEnumerable<string> messages)
            : base(result, messages) {
            this.OperationResult = result;
            var sb = new StringBuilder();
            foreach (var item in messages) {
                sb.AppendLine(item);
            }
            this.Message = sb.ToString();
        }

        /// <summary>
        /// None of the three constructors sets Width, Height or Image, so they stay zero and null
        /// until assigned.
        /// </summary>
        public uint Width                       { get; set; }
        public uint Height                      { get; set; }
        public byte[] Image                     { get; set; }        
    }
}
