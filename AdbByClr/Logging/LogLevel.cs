/*
 * Log severities, ordered from Verbose (0) up to Error (3).
 */
namespace AdbByClr.Logging
{
    public enum LogLevel
    {
        Verbose = 0,
        Info = 1,
        Warn = 2,
        Error = 3,
    }
}
