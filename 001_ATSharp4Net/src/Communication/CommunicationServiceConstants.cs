namespace AdbByClr.Communication {
    public class CommunicationServiceConstants {
        public static readonly string ConnectCommandRequestText = "CONNECT_COMMAND_REQUEST_TEXT";
        public static readonly string StartShellCommand = "START_SHELL_COMMAND";
        public static readonly string ExitShellCommand = "EXIT_SHELL_COMMAND";
        public static readonly string RootShellLineTerminator = "ROOT_SHELL_LINE_TERMINATOR";
        public static readonly string RegularShellLineTerminator = "REGULAR_SHELL_LINE_TERMINATOR";
    }
}
