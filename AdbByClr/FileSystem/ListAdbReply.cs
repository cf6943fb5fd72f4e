namespace AdbByClr.FileSystem
{
    using System.Linq;

    using AdbByClr.Communication;

    /// <summary>
    /// A reply to the LIST request: one DENT entry or the final DONE
    /// </summary>
    public class ListAdbReply : AdbReply
    {
        /// <summary>
        /// False for arrays shorter than the DENT id, so a partial prefix never matches.
        /// </summary>
        public static bool IsDent(byte[] reply)
        {
            if (reply.Length < Constants.DentCommandBytes.Length)
            {
                return false;
            }

            return Constants.DentCommandBytes.SequenceEqual(reply.Take(Constants.DentCommandBytes.Length));
        }

        /// <summary>
        /// Flags and fields are plain settable properties. This class checks nothing between them.
        /// </summary>
        public bool IsDentId { get; set; }

        public bool IsDoneId { get; set; }

        public uint Mode { get; set; }

        public int Size { get; set; }

        public int Time { get; set; }

        public int NameLength { get; set; }

        public string Name { get; set; }
    }
}
