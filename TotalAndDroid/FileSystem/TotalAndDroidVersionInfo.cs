namespace TotalAndDroid.FileSystem
{
	using System;

	/// <summary>
	/// Information of the plug-in version.
	/// </summary>
	public class TotalAndDroidVersionInfo
	{
		/// <summary>
		/// Gets or sets the version.
		/// </summary>
		/// <value>The version.</value>
		public Version Version { get; set; }

		/// <summary>
		/// Gets or sets the download URI.
		/// </summary>
		/// <value>The URI.</value>
		public Uri Uri { get; set; }
	}
}
