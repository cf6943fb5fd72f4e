/*
 * Turns raw bytes received from the sync service into a reply by testing the prefixes in a fixed
 * order: done, data, okay, then fail. The first match sets its flag and the later tests are
 * skipped. Any unrecognized prefix throws instead of returning a reply. For a data reply,
 * DataLength is read from the bytes that follow the prefix. IOSuccess is always set to true,
 * because reaching this method means the bytes were already read.
 */
namespace AdbByClr.Sync
{
    using System;
    using System.Linq;

    using AdbByClr.Communication;

    public class SyncAdbReply : AdbReply
    {
        private bool isData;

        public bool IsData
        {
            get
            {
                return this.isData;
            }

            private set
            {
                this.isData = value;
            }
        }

        private bool isDone;

        public bool IsDone
        {
            get
            {
                return this.isDone;
            }

            private set
            {
                this.isDone = value;
            }
        }

        private int? dataLength;

        public int? DataLength
        {
            get
            {
                return this.dataLength;
            }

            private set
            {
                this.dataLength = value;
            }
        }

        public static SyncAdbReply CreateFrom(byte[] data)
        {
            SyncAdbReply reply = new SyncAdbReply();
            reply.IOSuccess = true;

            if (IsDoneReply(data))
            {
                reply.IsDone = true;
            }
            else if (IsDataReply(data))
            {
                reply.IsData = true;
                // Reads the 32-bit value that starts right after the data prefix. With a four-byte
                // prefix, it reads bytes 4 to 7 through ArrayHelper.Swap32bitFromArray.
                reply.DataLength = ArrayHelper.Swap32bitFromArray(data, SyncServiceConstants.DataCommandBytes.Length);
            }
            else if (IsOkay(data))
            {
                reply.Okay = true;
            }
            else if (IsFail(data))
            {
                reply.Fail = true;
            }
            else
            {
                // An unknown response is treated as an error instead of a reply with no flag set.
                throw new InvalidOperationException("Received unknown response.");
            }

            return reply;
        }

        /// <summary>
        /// Arrays shorter than the done prefix are rejected before the prefix is compared.
        /// </summary>
        private static bool IsDoneReply(byte[] data)
        {
            if (data.Length < Constants.DoneCommandBytes.Length)
            {
                return false;
            }

            return Constants.DoneCommandBytes.SequenceEqual(data.Take(Constants.DoneCommandBytes.Length));
        }

        /// <summary>
        /// Arrays shorter than the data prefix are rejected before the prefix is compared.
        /// </summary>
        private static bool IsDataReply(byte[] data)
        {
            if (data.Length < SyncServiceConstants.DataCommandBytes.Length)
            {
                return false;
            }

            return SyncServiceConstants.DataCommandBytes.SequenceEqual(data.Take(SyncServiceConstants.DataCommandBytes.Length));
        }
    }
}
