/*
 * Carries the outcome of a sync operation as a SyncOperationResult, together with the operation's
 * messages joined into one string. A bare result converts implicitly into a reply. IsSuccess and
 * Is compare only the stored result.
 */
namespace AdbByClr.Sync
{
    using System.Collections.Generic;
    using System.Text;

    public partial class SyncOperationReply
    {
        public SyncOperationReply(SyncOperationResult result, IEnumerable<string> messages)
        {
            this.SyncOperationResult = result;
            // Each message is followed by a line terminator, so an empty sequence gives an empty
            // Message. A null sequence throws in the foreach.
            StringBuilder stringBuilder = new StringBuilder();
            foreach (string message in messages)
            {
                stringBuilder.AppendLine(message);
            }

            this.Message = stringBuilder.ToString();
        }

        private SyncOperationResult syncOperationResult;

        public SyncOperationResult SyncOperationResult
        {
            get
            {
                return this.syncOperationResult;
            }

            set
            {
                this.syncOperationResult = value;
            }
        }

        private string message;

        public string Message
        {
            get
            {
                return this.message;
            }

            set
            {
                this.message = value;
            }
        }

        /// <summary>
        /// Lets methods return a SyncOperationResult directly where a reply is expected. This uses
        /// the single-argument constructor.
        /// </summary>
        public static implicit operator SyncOperationReply(SyncOperationResult result)
        {
            return new SyncOperationReply(result);
        }

        public bool IsSuccess
        {
            get
            {
                return this.SyncOperationResult == SyncOperationResult.Success;
            }
        }

        /// <summary>
        /// Compares only the result code and ignores Message.
        /// </summary>
        public bool Is(SyncOperationResult result)
        {
            return this.SyncOperationResult == result;
        }
    }
}
