namespace AdbByClr.FileSystem
{
    /// <summary>
    /// Path operations on the device (linux) paths
    /// </summary>
    public static class LinuxPath
    {
        public static readonly char DirectorySeparatorChar = '/';

        /// <summary>
        /// Escapes the characters that keep their meaning inside a double quoted shell argument
        /// </summary>
        public static string EscapePath(string path)
        {
            // The backslash must be replaced first, or the backslashes added before quote, $ and
            // backtick would be doubled again.
            return path.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
        }

        public static string Combine(string path, string name)
        {
            if (string.IsNullOrEmpty(path))
            {
                return name;
            }

            // Exactly one separator joins the parts: "/sdcard/" and "/a.txt" give "/sdcard/a.txt".
            return path.TrimEnd(DirectorySeparatorChar) + DirectorySeparatorChar + name.TrimStart(DirectorySeparatorChar);
        }

        public static string GetFileName(string path)
        {
            string trimmed = path.TrimEnd(DirectorySeparatorChar);
            // Trailing separators are ignored: "/sdcard/dir/" gives "dir". With no separator,
            // LastIndexOf gives -1 and the whole string is returned.
            return trimmed.Substring(trimmed.LastIndexOf(DirectorySeparatorChar) + 1);
        }
    }
}
