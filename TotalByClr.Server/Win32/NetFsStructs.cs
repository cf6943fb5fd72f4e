/*
 * Structures laid out in sequence with Unicode strings that carry plug-in defaults and file
 * details across the COM boundary, with conversions to and from the managed file-info classes.
 * NetRemoteInfoStruct becomes a NetRemoteFileSystemInfo by joining its two 32-bit size halves into
 * one length. NET_WIN32_FIND_DATAW is built from any NetFileSystemInfo: it splits the length back
 * into halves, and when Unix permissions are present it marks them in the attributes and stores
 * them in a reserved field.
 */
using System.Runtime.InteropServices;
using TotalByClr.Server.Interface;

namespace TotalByClr.Server.Win32
{
    [Guid("3E5A9D27-8B41-4C6F-A2D0-5F7B1C9E4A83")]
    [ComVisible(true)]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NetFsDefaultParamStruct
    {
        public uint PluginInterfaceVersionLow;
        public uint PluginInterfaceVersionHi;
        /// <summary>
        /// ByValTStr with SizeConst 260 makes an inline buffer of 260 characters, so a longer name
        /// is cut to fit.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DefaultIniName;
    }

    [Guid("D84C1F52-0A7B-4E39-9C6E-2B5F8A1D7E04")]
    [ComVisible(true)]
    public struct NetRemoteInfoStruct
    {
        public uint SizeLow;
        public uint SizeHigh;
        public NET_FILETIME LastWriteTime;

        public static explicit operator NetRemoteFileSystemInfo(NetRemoteInfoStruct info)
        {
            // SizeLow is unsigned, so it widens without sign; SizeHigh 1 and SizeLow 0x10 give
            // 0x100000010, or 4294967312.
            return new NetRemoteFileSystemInfo { Length = ((long)info.SizeHigh << 32) | info.SizeLow, LastWriteTime = info.LastWriteTime };
        }
    }

    [Guid("71B6E0C9-4D2F-4A85-8E13-C9A7F5B2D61E")]
    [ComVisible(true)]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NET_WIN32_FIND_DATAW
    {
        public uint dwFileAttributes;
        public NET_FILETIME ftCreationTime;
        public NET_FILETIME ftLastAccessTime;
        public NET_FILETIME ftLastWriteTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint dwReserved0;
        public uint dwReserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string cAlternateFileName;

        public static explicit operator NET_WIN32_FIND_DATAW(NetFileSystemInfo info)
        {
            NET_WIN32_FIND_DATAW findData = new NET_WIN32_FIND_DATAW();
            NetRemoteFileSystemInfo remoteInfo = info as NetRemoteFileSystemInfo;
            // Only remote entries carry a length; for any other NetFileSystemInfo the size is 0.
            long length = remoteInfo == null ? 0 : remoteInfo.Length;
            findData.cFileName = info.Name;
            findData.dwFileAttributes = (uint)info.Attributes;
            findData.ftCreationTime = info.CreationTime;
            findData.ftLastAccessTime = info.LastAccessTime;
            findData.ftLastWriteTime = info.LastWriteTime;
            // 5 GiB (0x140000000) gives a high half of 1 and a low half of 0x40000000, because the
            // uint cast keeps the low 32 bits.
            findData.nFileSizeHigh = (uint)(length >> 32);
            findData.nFileSizeLow = (uint)length;
            if (info.UnixPermissions != null)
            {
                // The top attribute bit tells the reader that dwReserved0 holds Unix permissions;
                // without them both keep their plain values.
                findData.dwFileAttributes |= 0x80000000;
                findData.dwReserved0 = info.UnixPermissions.ToUInt();
            }
            return findData;
        }
    }
}
