/*
 * Holds the name of one application entry, as a plain data record with no behaviour.
 */
namespace AdbByClr.Device {
    public class ApplicationEntry {
        public string Name    { get; set; }
    }
}
