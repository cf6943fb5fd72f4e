/*
 * Kinds of file-system entry, telling links to directories apart from links to files.
 */
namespace AdbByClr.FileSystem
{
    public enum FileType 
    {
        File = 0,
        Directory = 1,
        DirectoryLink = 2,
        Block = 3,
        Character = 4,
        FileLink = 5,
        Socket = 6,
        FIFO = 7,
        Other = 8,
    }
}
