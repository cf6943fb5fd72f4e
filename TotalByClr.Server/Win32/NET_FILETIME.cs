/*
 * A COM-visible pair of 32-bit halves holding a Windows FILETIME, with implicit conversions to and
 * from DateTime.
 */
using System;
using System.Runtime.InteropServices;

namespace TotalByClr.Server.Win32
{
    [Guid("67E4DEFD-CDC6-4A7E-BC67-A414E8363C49")]
    [ComVisible(true)]
    public struct NET_FILETIME
    {
        /// <summary>
        /// Earlier times map to a fixed sentinel pair. DateTime comparison uses ticks only and
        /// ignores Kind, so a local time is compared as if it were UTC.
        /// </summary>
        private static readonly DateTime minFileTime = new DateTime(1970, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        public static implicit operator NET_FILETIME(DateTime time)
        {
            NET_FILETIME timeStruct;
            if (time < minFileTime)
            {
                timeStruct.dwLowDateTime = 0xFFFFFFFE;
                timeStruct.dwHighDateTime = uint.MaxValue;
            }
            else
            {
                // ToFileTime converts to UTC 100-ns ticks; for example 0x0000000100000002 splits
                // into low 2 and high 1.
                long fileTime = time.ToFileTime();
                timeStruct.dwLowDateTime = (uint)(fileTime & 0x00000000FFFFFFFF);
                timeStruct.dwHighDateTime = (uint)(fileTime >> 32);
            }
            return timeStruct;
        }
        public static implicit operator DateTime(NET_FILETIME fileTime)
        {
            // The high half is widened before shifting so no bits are lost. FromFileTime returns
            // local time.
            long intFileTime = ((long)fileTime.dwHighDateTime << 32) | fileTime.dwLowDateTime;
            return DateTime.FromFileTime(intFileTime);
        }
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    } ;
}
