namespace AdbByClr.FileSystem
{
    using AdbByClr.Communication;
    using AdbByClr.Contracts;

    public class StatOperationReply : OperationReply
    {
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
