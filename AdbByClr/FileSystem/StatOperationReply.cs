/*
 * Extends OperationReply with the size and file type of a stat operation. Both constructors pass
 * the result, and optionally the messages, straight to the base class.
 */
namespace AdbByClr.FileSystem
{
    using System.Collections.Generic;

    using AdbByClr.Communication;

    public class StatOperationReply : OperationReply
    {
        public StatOperationReply(OperationResult result)
            : base(result)
        {
        }

        public StatOperationReply(OperationResult result, IEnumerable<string> messages)
            : base(result, messages)
        {
        }

        /// <summary>
        /// Held as a long, while StatAdbReply.Size is an int, so copying it here never narrows the
        /// value.
        /// </summary>
        private long size;

        public long Size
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

        private FileType fileType;

        public FileType FileType
        {
            get
            {
                return this.fileType;
            }

            set
            {
                this.fileType = value;
            }
        }
    }
}
