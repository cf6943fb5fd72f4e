namespace TotalAndDroid.AdbResources
{
    /// <summary>
    /// Marks the namespace of the embedded ADB files.
    /// </summary>
    public class AdbResources
    {
    }
}
