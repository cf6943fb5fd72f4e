/*
 * Carries the outcome of an operation as an OperationResult plus a text message. Derived reply
 * types add their own payload fields on top.
 */
using System.Collections.Generic;
using System.Text;

namespace AdbByClr.Communication {
    public partial class OperationReply {
        public OperationReply(OperationResult result, IEnumerable<string> messages) {
            this.OperationResult = result;
            // Each message is followed by a newline, and an empty sequence leaves Message empty.
            var sb = new StringBuilder();
            foreach (var item in messages) {
                sb.AppendLine(item);
            }
            this.Message = sb.ToString();
        }

        public OperationResult OperationResult  { get; set; }
        public string Message                   { get; set; }

        /// <summary>
        /// Lets a method that returns an OperationReply return a bare OperationResult, which the
        /// single-argument constructor wraps.
        /// </summary>
        public static implicit operator OperationReply(OperationResult result) {
            return new OperationReply(result);
        }

        public bool IsSuccess {
            get {
                return this.OperationResult == OperationResult.Success;
            }
        }

        public bool Is(OperationResult result) {
            return this.OperationResult == result;
        }
    }
}
