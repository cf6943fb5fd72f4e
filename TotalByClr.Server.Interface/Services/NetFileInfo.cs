namespace TotalByClr.Server.Interface
{
	public class NetFileInfo : NetRemoteFileSystemInfo
	{
		public NetFileInfo(string name)
		{
			// Only the name is set; unlike NetDirectoryInfo, the attributes are not touched.
			Name = name;
		}
	}
}
