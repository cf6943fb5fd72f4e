namespace AdbByClr.FileSystem
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using AdbByClr.Communication;
    using AdbByClr.Device;

    /// <summary>
    /// Each call targets the device given by DeviceInfo; the paths are paths on that device.
    /// </summary>
    public interface IFileSystemService
    {
        /// <summary>
        /// Returns a directory listing for the provided file system entry path; this method expects the target device to provide support for the STAT command, which might not be available on legacy operating system versions (pre-gingerbread)
        /// </summary>
        Task<IEnumerable<FileEntry>> GetFileEntriesStatInternal(DeviceInfo deviceInfo, string path, CancellationToken cancelToken);

        /// <summary>
        /// Returns a single FileEntry from the provided path; this method expects the target device to provide support for the STAT command, which might not be available on legacy operating system versions (pre-gingerbread)
        /// </summary>
        Task<FileEntry> GetFileEntryAsync(DeviceInfo deviceInfo, string path);

        /// <summary>
        /// Creates a new directory at the specified path in the target device; this operation does not expect the parent paths to exist already (it will create all the missing directories on the way)
        /// During the operation, the firmware will most likely report access denied if the operation is executed by a non-rooted user
        /// </summary>
        Task<OperationReply> MakeDirectory(DeviceInfo deviceInfo, string path);

        /// <summary>
        /// Removes any existing empty directory at the posited path in the target device
        /// </summary>
        Task<OperationReply> RemoveDirectory(DeviceInfo deviceInfo, string path);

        /// <summary>
        /// Removes the file system entry at the target path
        /// During this operation, if the path points to a directory, all the content of the target directory will be also removed; operation will fail if target path points to a read-only file
        /// </summary>
        Task<OperationReply> RemoveAllFileEntries(DeviceInfo deviceInfo, string path);

        /// <summary>
        /// Removes the file at the target path; operation will return file not found if the target path points to a directory
        /// </summary>
        Task<OperationReply> RemoveFile(DeviceInfo deviceInfo, string path);

        /// <summary>
        /// Changes the access rights of the target file system entry (file or folder)
        /// During the operation, the firmware will most likely report access denied if the operation is executed by a non-rooted user
        /// </summary>
        Task<OperationReply> Chmod(DeviceInfo deviceInfo, string path, string mod);

        /// <summary>
        /// Checks whether the target path exists in the target device
        /// </summary>
        Task<OperationReply> Exists(DeviceInfo deviceInfo, string path);

        /// <summary>
        /// Moves the file system entry at the source path to the destination path in the target device
        /// During the operation, the firmware will most likely report access denied if the operation is executed by a non-rooted user; this operation will also delete the target path; 
        /// It will fail if destination path is invalid or if source path is valid directory and destination path is valid file
        /// </summary>
        Task<OperationReply> Move(DeviceInfo deviceInfo, string source, string destination);

        /// <summary>
        /// Copies the file system entry at the source path to the destination path in the target device
        /// During the operation, the firmware will most likely report access denied if the operation is executed by a non-rooted user; this operation will also delete the target path; 
        /// It will fail if destination path is invalid or if source path is valid directory and destination path is valid file
        /// </summary>
        Task<OperationReply> Copy(DeviceInfo deviceInfo, string source, string destination);

        /// <summary>
        /// Returns the file system entry size; The reported size can also be an unsigned number that overflows an Int, Int64
        /// </summary>
        Task<StatOperationReply> GetFileEntrySizeAsync(DeviceInfo deviceInfo, string path, CancellationToken cancelToken);
    }
}
