namespace AdbByClr.Device
{
    /// <summary>
    /// The options of an application installation (pm install -r / -s)
    /// </summary>
    public class InstallationOptions
    {
        /// <summary>
        /// Maps to pm install -r.
        /// </summary>
        public bool Reinstall { get; set; }

        /// <summary>
        /// Maps to pm install -s.
        /// </summary>
        public bool InstallOnSdcard { get; set; }
    }
}
