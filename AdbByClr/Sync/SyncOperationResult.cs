namespace AdbByClr.Sync
{
    /// <summary>
    /// Values 0-6 match OperationResult; at 7 this has ReadError where OperationResult has Failed,
    /// so convert by name, since a cast would turn Failed into ReadError.
    /// </summary>
    public enum SyncOperationResult
    {
        Unknown = 0,

        // Common responses
        DeviceOffline = 1,  // this is a result when the operation cannot be performed because the device is offline
        NotFound = 2, // this is the result when the file, folder (or other resource) was not found
        PermissionsDenied = 3, // the user/device may not have the permissions to perform the opration
        Exists = 4, // resource already exists (folder, file, etc.)
        Success = 5, // the operation was executed sucessfully

        // Operation result; but different from the actual operation reply
        Canceled = 6, // the operation was canceled by the user
        ReadError = 7, // the client was unable to read from the stream
        WriteError = 8, // the client received less data than expected (file transfer canceled or connection broken?)
        NotSupported = 9, // device does not support this file sync operation
    }
}
