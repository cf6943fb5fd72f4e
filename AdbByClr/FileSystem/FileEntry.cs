namespace AdbByClr.FileSystem
{
    using System;
    using AdbByClr.Device;

    /// <summary>
    /// A file system entry (file, folder, link...) of a device
    /// </summary>
    public class FileEntry
    {
        /// <summary>
        /// Date, Size and Permissions are not set here. Callers assign them after construction.
        /// </summary>
        public FileEntry(DeviceInfo deviceInfo, string path, string name, FileType fileType, bool isRoot)
        {
            this.Name = name;
            this.FileType = fileType;
        }

        public string Name { get; private set; }

        public DateTime Date { get; set; }

        public long Size { get; set; }

        public FileType FileType { get; private set; }

        public FilePermissions Permissions { get; set; }
    }
}
