namespace AdbByClr
{
    using System;

    /// <summary>
    /// An error reported by the ADB server or a device
    /// </summary>
    public class AdbException : Exception
    {
        public AdbException(string message)
            : base(message)
        {
        }

        public AdbException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
