using System;
using System.Text;

namespace TotalByClr.Server.Interface.Unix
{
    /// <summary>
    /// The bits follow the octal Unix mode: other in 0x1-0x4, group three bits higher, user six
    /// bits higher, then sticky 0x200 (01000), setgid 0x400 (02000) and setuid 0x800 (04000). For
    /// example, rwxr-xr-x is 0x1C0 + 0x28 + 0x5 = 0x1ED = 0755.
    /// </summary>
    [Flags]
    public enum UnixFilePermissionsMode : uint
    {
        None = 0,
        ExeOther = 0x000001,
        WriteOther = 0x000002,
        ReadOther = 0x000004,
        ReadWriteOther = ReadOther | WriteOther,
        ReadWriteExecuteOther = ReadOther | WriteOther | ExeOther,
        ExeGroup = 0x000008,
        WriteGroup = 0x000010,
        ReadGroup = 0x000020,
        ReadWriteGroup = ReadGroup | WriteGroup,
        ReadWriteExecuteGroup = ReadGroup | WriteGroup | ExeGroup,
        ExeUser = 0x000040,
        WriteUser = 0x000080,
        ReadUser = 0x000100,
        ReadWriteUser = ReadUser | WriteUser,
        ReadWriteExecuteUser = ReadUser | WriteUser | ExeUser,
        StickyBit = 0x000200,
        IdGroup = 0x000400,
        IdUser = 0x000800,
    }

    public class UnixFilePermissions
    {
        private readonly UnixFilePermissionsMode _mode;

        /// <summary>
        ///   Initializes a new instance of the
        ///   <see cref = "UnixFilePermissions" />
        ///   class, using the specified <see cref = "UnixFilePermissionsMode" />.
        /// </summary>
        /// <param name = "permissions">
        ///   A <see cref = "UnixFilePermissionsMode" />
        ///   specifying the file permissions mode.
        /// </param>
        public UnixFilePermissions(UnixFilePermissionsMode permissions)
        {
            _mode = permissions;
        }

        /// <summary>
        ///   Initializes a new instance of the
        ///   <see cref = "UnixFilePermissions" />
        ///   class by parsing a textual file permission representation such as that
        ///   produced by <c>ls</c>(<em>user</em><b>;</b><em>group</em><b>;</b><em>other</em>).
        /// </summary>
        /// <param name = "modeText">
        ///   A textual representation of file permissions.
        /// </param>
        /// <exception cref = "ArgumentException">
        ///   <paramref name = "modeText" />
        ///   is not in a valid Unix file permission format.
        /// </exception>
        /// <example >
        ///   <c>drwxr-xr-x</c>, <c>rwsrwSrwS</c>, <c>r-sr-X--x</c>
        /// </example>
        public UnixFilePermissions(String modeText)
        {
            // Text longer than nine characters is read as a type letter followed by the
            // permissions. The first character is skipped and anything after the tenth is ignored.
            if (modeText.Length > 9)
                modeText = modeText.Substring(1, 9);
            // A null modeText fails at Length with NullReferenceException before this check.
            if (modeText.Length < 9)
                throw new ArgumentException(
                string.Format("Permissions string '{0}' is too short.", modeText));

            // An 's' in an execute position sets both execute and the id bit, while 'S' sets only
            // the id bit. 't' and 'T' do the same for sticky in the last position. Any other
            // character, including 'X' or an 's' in the last position, leaves the bit clear. For
            // example, "rwsr-xr-x" gives 0x1ED | 0x800 = 0x9ED.
            _mode =
            (UnixFilePermissionsMode.None)
            | (modeText[0] == 'r' ? UnixFilePermissionsMode.ReadUser : 0)
            | (modeText[1] == 'w' ? UnixFilePermissionsMode.WriteUser : 0)
            | (modeText[2] == 'x' || modeText[2] == 's' ? UnixFilePermissionsMode.ExeUser : 0)
            | (modeText[3] == 'r' ? UnixFilePermissionsMode.ReadGroup : 0)
            | (modeText[4] == 'w' ? UnixFilePermissionsMode.WriteGroup : 0)
            | (modeText[5] == 'x' || modeText[5] == 's' ? UnixFilePermissionsMode.ExeGroup : 0)
            | (modeText[6] == 'r' ? UnixFilePermissionsMode.ReadOther : 0)
            | (modeText[7] == 'w' ? UnixFilePermissionsMode.WriteOther : 0)
            | (modeText[8] == 'x' || modeText[8] == 't' ? UnixFilePermissionsMode.ExeOther : 0)
            | (modeText[2] == 's' || modeText[2] == 'S' ? UnixFilePermissionsMode.IdUser : 0)
            | (modeText[5] == 's' || modeText[5] == 'S' ? UnixFilePermissionsMode.IdGroup : 0)
            | (modeText[8] == 't' || modeText[8] == 'T' ? UnixFilePermissionsMode.StickyBit : 0);
        }

        /// <summary>
        ///   Returns a <see cref="String" />
        ///   representing the file permissions using <c>ls(1)</c> syntax.
        /// </summary>
        /// <returns>
        ///   A <see cref="String" /> containing the textual
        ///   representation of the file permissions.
        /// </returns>
        public override String ToString()
        {
            StringBuilder result = new StringBuilder();

            char charUser = '-';
            bool exeUser = ((_mode & UnixFilePermissionsMode.ExeUser)
            == UnixFilePermissionsMode.ExeUser);
            bool isIdUser = ((_mode & UnixFilePermissionsMode.IdUser)
            == UnixFilePermissionsMode.IdUser);
            // This mirrors the constructor: the id bit with execute prints lowercase, and without
            // execute prints uppercase.
            if (isIdUser)
                charUser = exeUser ? 's' : 'S';
            else
                if (exeUser)
                    charUser = 'x';

            char charGroup = '-';
            bool exeGroup = ((_mode & UnixFilePermissionsMode.ExeGroup)
            == UnixFilePermissionsMode.ExeGroup);
            bool isIdGroup = ((_mode & UnixFilePermissionsMode.IdGroup)
            == UnixFilePermissionsMode.IdGroup);
            if (isIdGroup)
                charGroup = exeGroup ? 's' : 'S';
            else
                if (exeGroup)
                    charGroup = 'x';

            char charOther = '-';
            bool exeOther = ((_mode & UnixFilePermissionsMode.ExeOther)
            == UnixFilePermissionsMode.ExeOther);
            bool isSticky = ((_mode & UnixFilePermissionsMode.StickyBit)
            == UnixFilePermissionsMode.StickyBit);
            if (isSticky)
                charOther = exeOther ? 't' : 'T';
            else
                if (exeOther)
                    charOther = 'x';


            // Unix-represention: drwxrwxrwx
            // Position:          012345678
            // Only get String for last 9 charactons.
            result.AppendFormat("{0}{1}{2}{3}{4}{5}{6}{7}{8}",
            (_mode & UnixFilePermissionsMode.ReadUser)
            == UnixFilePermissionsMode.ReadUser ? 'r' : '-',
            (_mode & UnixFilePermissionsMode.WriteUser)
            == UnixFilePermissionsMode.WriteUser ? 'w' : '-',
            charUser,
            (_mode & UnixFilePermissionsMode.ReadGroup)
            == UnixFilePermissionsMode.ReadGroup ? 'r' : '-',
            (_mode & UnixFilePermissionsMode.WriteGroup)
            == UnixFilePermissionsMode.WriteGroup ? 'w' : '-',
            charGroup,
            (_mode & UnixFilePermissionsMode.ReadOther)
            == UnixFilePermissionsMode.ReadOther ? 'r' : '-',
            (_mode & UnixFilePermissionsMode.WriteOther)
            == UnixFilePermissionsMode.WriteOther ? 'w' : '-',
            charOther);

            // return textual representation
            return result.ToString();
        }

        /// <summary>
        ///   Converts the file permissions to an unsigned
        ///   integer representation.
        /// </summary>
        /// <returns>An unsigned integer.</returns>
        public uint ToUInt()
        {
            // These are the raw flag bits, equal to the octal mode; for example, 0755 gives 493.
            return (uint)this._mode;
        }
    }
}
