/*
 * Local file-system abstraction for existence and directory checks and for opening a stream.
 */
namespace AdbByClr.Sync
{
    using System.IO;

    public interface IFileSystem
    {
        bool Exists(string path);

        bool IsDirectory(string path);

        Stream Open(string path, FileMode mode, FileAccess access, FileShare share);
    }
}
