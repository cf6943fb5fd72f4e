using System.IO;

namespace TotalByClr.Server.Interface
{
	public class NetDirectoryInfo : NetRemoteFileSystemInfo
	{
		public NetDirectoryInfo(string name)
		{
			Name = name;
			// Assigned, not combined: Directory is the only attribute flag set here.
			Attributes = FileAttributes.Directory;
		}
	}
}
