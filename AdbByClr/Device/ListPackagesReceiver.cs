namespace AdbByClr.Device
{
    using AdbByClr.Communication;

    /// <summary>
    /// Keeps the package names of pm list packages (lines "package:NAME")
    /// </summary>
    public class ListPackagesReceiver : OperationResultLinesReceiver
    {
        private const string PackagePrefix = "package:";

        /// <summary>
        /// Lines without the prefix are dropped. Kept lines lose it, so "package:com.example.app"
        /// becomes "com.example.app".
        /// </summary>
        public override void AddLine(string line)
        {
            if (line.StartsWith(PackagePrefix))
            {
                base.AddLine(line.Substring(PackagePrefix.Length).Trim());
            }
        }
    }
}
