namespace AdbByClr.Device
{
    /// <summary>The state of an <see cref="DeviceInfo"/>.</summary>
    public enum DeviceState
    {
        /// <summary>
        /// Zero is Unknown, so an unset state never reads as Online.
        /// </summary>
        Unknown = 0,
        Recovery = 1,
        BootLoader = 2,
        Offline = 3,
        Online = 4,
        Download = 5,
    }
}
