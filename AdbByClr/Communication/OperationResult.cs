namespace AdbByClr.Communication
{
    /// <summary>
    /// Unknown is zero, so a default value reads as Unknown and never as Success.
    /// </summary>
    public enum OperationResult
    {
        Unknown = 0,

        // Common responses
        DeviceOffline = 1,  // this is a result when the operation cannot be performed because the device is offline
        NotFound = 2, // this is the result when the file, folder (or other resource) was not found
        PermissionsDenied = 3, // the user/device may not have the permissions to perform the opration
        Exists = 4, // resource already exists (folder, file, etc.)

        // Operation result
        Success = 5, // the operation was executed sucessfully
        Canceled = 6, // the operation was canceled by the user
        Failed = 7, // the operation could not be completed because an error occured
    }
}
