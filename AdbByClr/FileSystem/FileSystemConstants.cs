/*
 * Holds the regex that parses ls -l style listing lines. Also holds format strings for shell
 * commands that remove, chmod, move, copy and size file entries, each quoting its paths.
 */
using System.Text.RegularExpressions;

namespace AdbByClr.FileSystem
{
    public static class FileSystemConstants
    {
        /// <summary>
        /// mode accepts either the s/S/t/T form or plain rwx, and a trailing @ or + is skipped.
        /// date needs a digits-and-dashes part followed by a time. name is lazy, so in "a -&gt; b"
        /// name gets "a" and link gets "b".
        /// </summary>
        public static readonly string LS_PATTERN_EX = @"^(?<perms>[-bcdlsp])(?<mode>(([-r][-w][-xsS])([-r][-w][-xsS])([-r][-w][-xtT]))|(([-r][-w][-x])([-r][-w][-x])([-r][-w][-x])))[@+]?\s+(?<hardlinks>\d+)\s+(?<owner>[-_\w]+)\s+(?<group>[-_\w]+)\s+(?<bytes>\d+)\s+(?<date>[\d-]+\s+[\d:]+)\s+(?<name>.+?)(?: -> (?<link>.+))?$";

        public static readonly string LINK_FORMAT = "{0} -> {1}";

        public static readonly string FILE_SEPARATOR = "/";

        /// <summary>
        /// Multiline lets ^ and $ match at each line break, so the regex can also be run over a
        /// block of lines.
        /// </summary>
        public static readonly Regex FileListingRegEx = new Regex(LS_PATTERN_EX, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

        public static readonly string RemoveDirectoryCommand = "rmdir \"{0}\"";

        public static readonly string RemoveAllFileEntriesCommand = "rm -r \"{0}\"";

        public static readonly string RemoveFileCommand = "rm \"{0}\"";

        public static readonly string ChmodCommand = "chmod {0} \"{1}\"";

        public static readonly string MoveCommand = "mv \"{0}\" \"{1}\"";

        /// <summary>
        /// -p keeps mode and timestamps, and -f overwrites an existing destination.
        /// </summary>
        public static readonly string CopyCommand = "cp -p -f \"{0}\" \"{1}\"";

        /// <summary>
        /// -s prints one total for the path; FileEntrySizeLinesReceiver parses its size-tab-path
        /// output.
        /// </summary>
        public static readonly string GetFileEntrySizeCommand = "du -s \"{0}\"";

        public static readonly string FileExistsReplyText = "File exists";
        
    }
}
