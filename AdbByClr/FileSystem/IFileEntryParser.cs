/*
 * Try-pattern parser that turns one text line into a FileEntry and returns whether it succeeded.
 */
namespace AdbByClr.FileSystem
{
    public interface IFileEntryParser
    {
        bool TryParseFileEntry(string line, out FileEntry fileEntry);
    }
}
