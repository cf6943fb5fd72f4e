/*
 * Reboot targets a caller may request; None is zero, so it is the enum's default value.
 */
namespace AdbByClr.Device
{
    public enum RebootOption
    {
        None = 0,
        Recovery = 1,
        Bootloader = 2,
        Download = 3,
        HotReboot = 4,
        PowerOff = 5,
        SafeMode = 6,
        Sideload = 7,
        SideloadAutoReboot = 8,
    }
}
