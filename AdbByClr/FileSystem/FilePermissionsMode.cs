namespace AdbByClr.FileSystem
{
    /// <summary>
    /// This file permissions are based on FileSystem.Permission enum and not on the Linux based file permissions.
    /// This permissions scheme is based on what is usually displayed in commands like 'ls'.
    /// These values can be ORed to combine permissions / access modes.
    /// </summary>
    public enum FilePermissionsMode : uint
    {
        /// <summary>
        /// Read, write and execute are 4, 2 and 1 per class: other uses bits 0-2, group 3-5, user
        /// 6-8, so ReadWriteExecuteUser is 448, octal 700.
        /// </summary>
        None = 0,

        ExeOther = 1 << 0,
        WriteOther = 1 << 1,
        ReadOther = 1 << 2,
        ReadWriteOther = ReadOther | WriteOther,
        ReadWriteExecuteOther = ReadWriteOther | ExeOther,

        ExeGroup = 1 << 3,
        WriteGroup = 1 << 4,
        ReadGroup = 1 << 5,
        ReadWriteGroup = ReadGroup | WriteGroup,
        ReadWriteExecuteGroup = ReadWriteGroup | ExeGroup,

        ExeUser = 1 << 6,
        WriteUser = 1 << 7,
        ReadUser = 1 << 8,
        ReadWriteUser = ReadUser | WriteUser,
        ReadWriteExecuteUser = ReadWriteUser | ExeUser,

        // These values are unix specific, not the standard linux file permissions; the comments are the equivalent octal representation of file permission (as in chmod format)
        StickyBit = 1 << 9, // S_ISVTX; equivalent to octal 1000
        IdGroup = 1 << 10, // S_ISGID; equivalent to octal 2000
        IdUser = 1 << 11, // S_ISUID; equivalent to octal 4000
    }
}
