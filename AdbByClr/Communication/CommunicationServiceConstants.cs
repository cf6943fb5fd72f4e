/*
 * Holds the text pieces used to talk to the adb server and its shell.
 * InteractiveShellLinesReceiver compares whole lines against the two terminator strings to detect
 * a prompt.
 */
namespace AdbByClr.Communication {
    public class CommunicationServiceConstants {
        public static readonly string ConnectCommandRequestText = "host:connect:{0}:{1}";
        public static readonly string StartShellCommand = "shell:";
        public static readonly string ExitShellCommand = "exit";
        public static readonly string RootShellLineTerminator = "#";
        public static readonly string RegularShellLineTerminator = "$";
    }
}
