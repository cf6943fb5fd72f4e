namespace AdbByClr.FileSystem
{
    /// <summary>
    /// Converts between the unix st_mode of a file and FileType / FilePermissionsMode
    /// </summary>
    public static class FileTypeModeHelper
    {
        /// <summary>
        /// Only the top four bits of st_mode select the file type. The lower twelve bits hold
        /// permissions and setuid, setgid and sticky.
        /// </summary>
        private const uint TypeMask = 0xF000; // S_IFMT

        /// <summary>
        /// Both link kinds map to S_IFLNK. Any other value, including File and Other, maps to
        /// S_IFREG, so GetFileType(GetMode(x)) does not always give back x.
        /// </summary>
        public static uint GetMode(FileType fileType)
        {
            switch (fileType)
            {
                case FileType.Directory:
                    return 0x4000; // S_IFDIR
                case FileType.DirectoryLink:
                case FileType.FileLink:
                    return 0xA000; // S_IFLNK
                case FileType.Block:
                    return 0x6000; // S_IFBLK
                case FileType.Character:
                    return 0x2000; // S_IFCHR
                case FileType.Socket:
                    return 0xC000; // S_IFSOCK
                case FileType.FIFO:
                    return 0x1000; // S_IFIFO
                default:
                    return 0x8000; // S_IFREG
            }
        }

        public static FileType GetFileType(uint mode)
        {
            // Permission bits never affect the result: 0x81ED and 0x8000 both give File.
            switch (mode & TypeMask)
            {
                case 0x8000:
                    return FileType.File;
                case 0x4000:
                    return FileType.Directory;
                // A link always comes back as FileLink, because the mode cannot tell a directory
                // link apart.
                case 0xA000:
                    return FileType.FileLink;
                case 0x6000:
                    return FileType.Block;
                case 0x2000:
                    return FileType.Character;
                case 0xC000:
                    return FileType.Socket;
                case 0x1000:
                    return FileType.FIFO;
                default:
                    return FileType.Other;
            }
        }

        /// <summary>
        /// Keeps the low 12 bits, for example 0x41ED gives 0x1ED (octal 755).
        /// </summary>
        public static FilePermissionsMode GetFilePermissionsMode(uint mode)
        {
            // the permission bits of st_mode and FilePermissionsMode are the same
            return (FilePermissionsMode)(mode & 0xFFF);
        }
    }
}
