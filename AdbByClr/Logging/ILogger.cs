/*
 * Logging contract taking a LogLevel with a message, an exception, or both.
 */
namespace AdbByClr.Logging
{
    using System;

    public interface ILogger
    {
        void LogMessage(LogLevel logLevel, string message);

        void LogException(LogLevel logLevel, Exception exception);

        void LogException(LogLevel logLevel, string message, Exception exception);
    }
}
