/*
 * Exported through MEF as ILogger, it passes log output from the device library to a callback
 * supplied by the host, filtered by a minimum level. LogException and LogMessage build their text
 * from decoded resource templates, and all of them route through WriteLine. WriteLine drops a
 * message when no callback is set or its level is below CurrentLogLevel. It maps Error and Warn to
 * ImportantError and every other level to Details.
 */
namespace TotalAndDroid.FileSystem {
    using System;
    using System.ComponentModel.Composition;
    using AdbByClr.Logging;
    using TotalByClr.Server.Interface;

    /// <summary>
    /// Forwards log output of the device library to the host's log window.
    /// </summary>
    [Export(typeof(ILogger))]
    public class FsServerLogOutput : ILogger {
        private LogMessageCallback logCallback;
        private LogLevel currentLogLevel;

        public LogMessageCallback LogCallback {
            get { return logCallback; }
            set { logCallback = value; }
        }

        public LogLevel CurrentLogLevel {
            get { return currentLogLevel; }
            set { currentLogLevel = value; }
        }

        public void WriteLine(LogLevel logLevel, string message) {
            // With no callback assigned yet, every message is discarded silently.
            if (LogCallback == null) {
                return;
            }
            // Filtering relies on the numeric order of the LogLevel values. Levels that compare
            // lower than the current setting are skipped.
            if (logLevel < CurrentLogLevel) {
                return;
            }
            LogMessageType messageType;
            switch (logLevel) {
            case LogLevel.Error:
                messageType = LogMessageType.ImportantError;
                break;
            case LogLevel.Info:
                messageType = LogMessageType.Details;
                break;
            case LogLevel.Verbose:
                messageType = LogMessageType.Details;
                break;
            case LogLevel.Warn:
                messageType = LogMessageType.ImportantError;
                break;
            default:
                messageType = LogMessageType.Details;
                break;
            }
            LogCallback(messageType, message);
        }

        public void LogException(LogLevel logLevel, string message, Exception exception) {
            // The template receives the newline, the message and the exception text as arguments
            // 0, 1 and 2. A null exception throws when ToString is called.
            WriteLine(logLevel, string.Format(ResourceStrings.DecodeString(-1359600977), Environment.NewLine, message, exception.ToString()));
        }

        public void LogException(LogLevel logLevel, Exception exception) {
            WriteLine(logLevel, string.Format(ResourceStrings.DecodeString(-1359600975), Environment.NewLine, exception.ToString()));
        }

        public void LogMessage(LogLevel logLevel, string message) {
            // This reuses the resource template of the exception-only overload, filling its second
            // argument with the message instead of the exception text.
            WriteLine(logLevel, string.Format(ResourceStrings.DecodeString(-1359600975), Environment.NewLine, message));
        }
    }
}
