namespace TotalAndDroid
{
    /// <summary>
    /// Texts of the version check.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// These are const, so their values are copied into the assemblies that use them; those
        /// assemblies must be rebuilt after a change.
        /// </summary>
        public const string TotalAndDroidDownloadUrl = "http://www.totalanddroid.net/download.html";

        public const string TotalAndDroidVersionInfoDownloadUrl = "http://www.totalanddroid.net/version.txt";

        public const string InvalidVersionInformationMessage = "Invalid version information '{0}'.";

        public const string MessageVersionDownloadFailed = "Unable to open the download page of the new version.";
    }
}
