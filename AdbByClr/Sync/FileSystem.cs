/*
 * Exported through MEF as IFileSystem, and each member forwards directly to System.IO.File on the
 * local disk.
 */
namespace AdbByClr.Sync
{
    using System.ComponentModel.Composition;
    using System.IO;

    [Export(typeof(IFileSystem))]
    public class FileSystem : IFileSystem
    {
        public bool Exists(string path)
        {
            return File.Exists(path);
        }

        public Stream Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return File.Open(path, mode, access, share);
        }

        /// <summary>
        /// File.GetAttributes throws when the path does not exist, so call Exists first or handle
        /// the exception.
        /// </summary>
        public bool IsDirectory(string path)
        {
            return (File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory;
        }
    }
}
