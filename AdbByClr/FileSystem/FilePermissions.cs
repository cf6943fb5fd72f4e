/*
 * Converts between FilePermissionsMode flags and the nine-character rwx text shown by ls, and
 * returns the flags as an unsigned integer. The string constructor maps each position to a read,
 * write or execute flag and sets the setuid, setgid and sticky flags from s/S and t/T. ToString
 * reverses this, writing lower case when the matching execute flag is also set and upper case when
 * it is not.
 */
using System;
using System.Text;

namespace AdbByClr.FileSystem
{
    /// <summary>
    /// Parses android file permissions
    /// </summary>
    public class FilePermissions
    {
        /// <summary>
        /// This is the only state; it is set once in a constructor and never changed afterwards.
        /// </summary>
        readonly FilePermissionsMode mode;

        /// <summary>
        /// Creates Instance from FilePermissionsMode enum
        /// </summary>
        /// <param name="permissions">FilePermissionsMode enum</param>
        public FilePermissions(FilePermissionsMode permissions){
            this.mode = permissions;
        }

		/// <summary>
		/// Creates Instance from string of type drwxrw--- or -rw-rw----.
		/// First character is optional and will be ignored.
		/// </summary>
		/// <param name="modeText">mode text with or without first character</param>
		public FilePermissions(string modeText){
			
			// With ten or more characters, the first (type) character is dropped and the next nine
			// are kept, e.g. "drwxr-x---" becomes "rwxr-x---". Anything after those nine is
			// ignored.
			if(modeText.Length > 9)
				modeText = modeText.Substring(1, 9);
			
			// Fewer than nine characters throws; exactly nine are used as given.
			if(modeText.Length < 9)
				throw new System.ArgumentException( string.Format("Invalid mode text {0}. Must be 9 characters", modeText));

			this.mode = FilePermissionsMode.None;
			this.mode |= modeText[0] == 'r' ? FilePermissionsMode.ReadUser : 0;
			this.mode |= modeText[1] == 'w' ? FilePermissionsMode.WriteUser : 0;
			// Lower-case 's' means execute plus setuid. Upper-case 'S' sets only setuid, which
			// happens below.
			this.mode |= modeText[2] == 'x' || modeText[2] == 's' ? FilePermissionsMode.ExeUser : 0;

			this.mode |= modeText[3] == 'r' ? FilePermissionsMode.ReadGroup : 0;
			this.mode |= modeText[4] == 'w' ? FilePermissionsMode.WriteGroup : 0;
			this.mode |= modeText[5] == 'x' || modeText[5] == 's' ? FilePermissionsMode.ExeGroup : 0;
			
			this.mode |= modeText[6] == 'r' ? FilePermissionsMode.ReadOther : 0;
			this.mode |= modeText[7] == 'w' ? FilePermissionsMode.WriteOther : 0;
			// 't' counts as execute for others, while 'T' (sticky without execute) does not.
			this.mode |= modeText[8] == 'x' || modeText[8] == 't' ? FilePermissionsMode.ExeOther : 0;

			// The special bits are set for either case of the letter; the case only decided the
			// execute flags above.
			this.mode |= modeText[2] == 's' || modeText[2] == 'S' ? FilePermissionsMode.IdUser : 0;
			this.mode |= modeText[5] == 's' || modeText[5] == 'S' ? FilePermissionsMode.IdGroup : 0;
			this.mode |= modeText[8] == 't' || modeText[8] == 'T' ? FilePermissionsMode.StickyBit : 0;
			
		}
           
        public override string ToString()
        {

            StringBuilder sb = new StringBuilder();		
			char sexec = '-';
			bool exec = (this.mode & FilePermissionsMode.ExeUser) == FilePermissionsMode.ExeUser;
			bool setuid = (this.mode & FilePermissionsMode.IdUser) == FilePermissionsMode.IdUser;
			// For example, IdUser without ExeUser gives 'S', both give 's', and ExeUser alone
			// gives 'x'. The group and other positions follow the same rule.
			if (setuid)
				sexec = exec ? 's' : 'S';
			else if (exec)
				sexec = 'x'; 
			char sgexecute = '-';
			bool execg = (this.mode & FilePermissionsMode.ExeGroup) == FilePermissionsMode.ExeGroup;
			bool setgid = (this.mode & FilePermissionsMode.IdGroup) == FilePermissionsMode.IdGroup;
			if (setgid)
				sgexecute = execg ? 's' : 'S';
			else if (execg )
				sgexecute = 'x';
			char soexecute = '-';
			bool execo = (this.mode & FilePermissionsMode.ExeOther) == FilePermissionsMode.ExeOther;
			bool sticky = (this.mode & FilePermissionsMode.StickyBit) == FilePermissionsMode.StickyBit;
			if (sticky)
				soexecute = execo ? 't' : 'T';
			else if (execo)
				soexecute = 'x';
			
			sb.AppendFormat("{0}{1}{2}{3}{4}{5}{6}{7}{8}", 
			                (this.mode & FilePermissionsMode.ReadUser) == FilePermissionsMode.ReadUser ? "r" : "-",
			                (this.mode & FilePermissionsMode.WriteUser) == FilePermissionsMode.WriteUser ? "w" : "-",
			                sexec, 
			                (this.mode & FilePermissionsMode.ReadGroup) == FilePermissionsMode.ReadGroup ? "r" : "-",
			                (this.mode & FilePermissionsMode.WriteGroup) == FilePermissionsMode.WriteGroup ? "w" : "-",
			                sgexecute,
			                (this.mode & FilePermissionsMode.ReadOther) == FilePermissionsMode.ReadOther ? "r" : "-",
			                (this.mode & FilePermissionsMode.WriteOther) == FilePermissionsMode.WriteOther ? "w" : "-",
			                soexecute);
            return sb.ToString();
        }

        public uint ToUInt()
        {
            // Returns the raw enum value, so the bit layout is whatever FilePermissionsMode
            // defines.
            return (uint)this.mode;
        }
    }
}
