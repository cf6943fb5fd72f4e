/*
 * Implements ILogger with empty methods, so every message and exception passed to it is discarded.
 */
namespace AdbByClr.Logging
{
    using System;

    public class NullLogger : ILogger
    {
        public void LogMessage(LogLevel logLevel, string message)
        {
        }

        public void LogException(LogLevel logLevel, Exception exception)
        {
        }

        public void LogException(LogLevel logLevel, string message, Exception exception)
        {
        }
    }
}
