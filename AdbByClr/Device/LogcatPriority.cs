/*
 * Logcat priority levels, ordered from Verbose (0) up to Silent (6).
 */
namespace AdbByClr.Device
{
    public enum LogcatPriority
    {
        Verbose = 0,
        Debug = 1,
        Info = 2,
        Warning = 3,
        Error = 4,
        Fatal = 5,
        Silent = 6,
    }
}
