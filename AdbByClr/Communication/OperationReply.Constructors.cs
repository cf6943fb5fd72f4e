namespace AdbByClr.Communication {
    public partial class OperationReply {
        public OperationReply(OperationResult result)
            : this(result, string.Empty) {
        }

        /// <summary>
        /// The one-argument constructor passes an empty string, so Message is never null through
        /// it.
        /// </summary>
        public OperationReply(OperationResult result, string message) {
            this.OperationResult = result;
            this.Message = message;
        }
    }
}
