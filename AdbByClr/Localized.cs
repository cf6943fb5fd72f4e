namespace AdbByClr
{
    /// <summary>
    /// The texts of the file synchronization service
    /// </summary>
    public static class Localized
    {
        /// <summary>
        /// Format strings: each placeholder needs a matching argument at the call site, or
        /// string.Format throws FormatException.
        /// </summary>
        public static readonly string SyncServiceFilePathDoesntExist = "The file '{0}' does not exist.";
        public static readonly string SyncServicePushFolderIsNotSupported = "Pushing a folder is not supported.";
        /// <summary>
        /// Arguments are local path, remote path, then the exception text or device message.
        /// </summary>
        public static readonly string SyncServicePushDataCommandFailed = "Pushing '{0}' to '{1}' failed while sending data: {2}";
        public static readonly string SyncServicePushDoneCommandCommandFailed = "Pushing '{0}' to '{1}' failed: {2}";
        /// <summary>
        /// Here {0} is the remote path and {1} the local one, the reverse of the push texts.
        /// </summary>
        public static readonly string SyncServicePullRecvCommandFailed = "Pulling '{0}' to '{1}' failed: {2}";
        public static readonly string SyncServiceChannelWasNotPreparedForSyncOperationTransport = "Unable to select the device for the sync operation: {0}";
        public static readonly string SyncServiceChannelWasNotPreparedForSyncOperationSync = "The device refused the sync operation: {0}";
    }
}
