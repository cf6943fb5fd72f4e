namespace AdbByClr.Sync
{
    public partial class SyncOperationReply
    {
        /// <summary>
        /// Without a message, Message is string.Empty rather than null.
        /// </summary>
        public SyncOperationReply(SyncOperationResult result)
            : this(result, string.Empty)
        {
        }

        public SyncOperationReply(SyncOperationResult result, string message)
        {
            this.SyncOperationResult = result;
            this.Message = message;
        }
    }
}
