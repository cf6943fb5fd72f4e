/*
 * Recognizes stat and done replies by comparing the start of a raw reply with a known byte prefix,
 * and holds the size, mode and time read from a stat reply. IsValid rejects a reply only when all
 * three of those fields are zero.
 */
namespace AdbByClr.FileSystem
{
    using System.Linq;

    using AdbByClr.Communication;

    public class StatAdbReply : AdbReply
    {
        /// <summary>
        /// Shorter arrays are rejected before the prefix is compared, so a partial prefix never
        /// counts as a match. A longer array matches as long as its first bytes equal
        /// STATRequestBytes.
        /// </summary>
        public static bool IsStat(byte[] reply)
        {
            if (reply.Length < Constants.STATRequestBytes.Length)
            {
                return false;
            }

            return Constants.STATRequestBytes.SequenceEqual(reply.Take(Constants.STATRequestBytes.Length));
        }

        /// <summary>
        /// Uses the same prefix test as IsStat, with DoneCommandBytes as the prefix.
        /// </summary>
        public static bool IsDone(byte[] reply)
        {
            if (reply.Length < Constants.DoneCommandBytes.Length)
            {
                return false;
            }

            return Constants.DoneCommandBytes.SequenceEqual(reply.Take(Constants.DoneCommandBytes.Length));
        }

        private bool isStatId;

        public bool IsStatId
        {
            get
            {
                return this.isStatId;
            }

            set
            {
                this.isStatId = value;
            }
        }

        private bool isDoneId;

        public bool IsDoneId
        {
            get
            {
                return this.isDoneId;
            }

            set
            {
                this.isDoneId = value;
            }
        }

        private int size;

        public int Size
        {
            get
            {
                return this.size;
            }

            set
            {
                this.size = value;
            }
        }

        private uint mode;

        public uint Mode
        {
            get
            {
                return this.mode;
            }

            set
            {
                this.mode = value;
            }
        }

        private int time;

        public int Time
        {
            get
            {
                return this.time;
            }

            set
            {
                this.time = value;
            }
        }

        /// <summary>
        /// Returns false only when Size, Mode and Time are all zero. For example, Size 0, Mode 0
        /// and Time 5 is still valid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (this.Size == 0)
                {
                    if (this.Mode == 0)
                    {
                        if (this.Time == 0)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
        }
    }
}
