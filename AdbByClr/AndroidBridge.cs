namespace AdbByClr
{
    /// <summary>
    /// The texts of the communication with the ADB server
    /// </summary>
    public static class AndroidBridge
    {
        public static readonly string ConnectionFailed = "Unable to connect to the device: {0}";
        public static readonly string ConnectedTo = "connected to";
        public static readonly string SetDeviceFailed = "Unable to select the device";
        public static readonly string OpenShellFailed = "Unable to open a shell on the device.";
    }
}
