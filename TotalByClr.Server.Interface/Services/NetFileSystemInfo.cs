/*
 * Plain data carriers exchanged with IFsService, with no checks in any setter. NetFileSystemInfo
 * holds a name, three timestamps, Windows FileAttributes and Unix permissions, and
 * GetFileSystemInfos yields instances of it. NetRemoteFileSystemInfo adds Length and is the type
 * GetFile, Move and Copy accept as optional extra information. ServiceParameters bundles a
 * settings location and an interface version for InitializeParameters.
 */
using System;
using System.IO;
using TotalByClr.Server.Interface.Unix;

namespace TotalByClr.Server.Interface
{
    /// <summary>
    /// Abstract, so listings must hold concrete subtypes such as NetRemoteFileSystemInfo.
    /// </summary>
    public abstract class NetFileSystemInfo
    {
        private string _Name;

        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        private DateTime _CreationTime;

        public DateTime CreationTime
        {
            get { return _CreationTime; }
            set { _CreationTime = value; }
        }

        private DateTime _LastAccessTime;

        public DateTime LastAccessTime
        {
            get { return _LastAccessTime; }
            set { _LastAccessTime = value; }
        }

        private DateTime _LastWriteTime;

        public DateTime LastWriteTime
        {
            get { return _LastWriteTime; }
            set { _LastWriteTime = value; }
        }

        private FileAttributes _Attributes;

        public FileAttributes Attributes
        {
            get { return _Attributes; }
            set { _Attributes = value; }
        }

        /// <summary>
        /// A reference type, so it stays null unless a producer assigns it.
        /// </summary>
        private UnixFilePermissions _UnixPermissions;

        public UnixFilePermissions UnixPermissions
        {
            get { return _UnixPermissions; }
            set { _UnixPermissions = value; }
        }

	}

	public class NetRemoteFileSystemInfo : NetFileSystemInfo
	{
		private long _Length;

		public long Length
		{
			get { return _Length; }
			set { _Length = value; }
		}

	}

	/// <summary>
	/// A value type, so InitializeParameters receives a copy; later changes by the caller are not
	/// shared.
	/// </summary>
	public struct ServiceParameters
	{
		private String _SettingsLocation;

		public String SettingsLocation
		{
			get { return _SettingsLocation; }
			set { _SettingsLocation = value; }
		}

		private Version _InterfaceVersion;

		public Version InterfaceVersion
		{
            get { return _InterfaceVersion; }
            set { _InterfaceVersion = value; }
		}

	}
}
