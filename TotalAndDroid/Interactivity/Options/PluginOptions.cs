namespace TotalAndDroid.Interactivity
{
	/// <summary>
	/// Represent the setting to display on the plug-in options dialog.
	/// </summary>
	public class PluginOptions
	{
		/// <summary>
		/// Gets or sets a value indicating whether setting will reset to default.
		/// </summary>
		/// <value>
		///   <c>true</c> if resetting; otherwise, <c>false</c>.
		/// </value>
		public bool ResetSettings { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether cached device names will cleared.
		/// </summary>
		/// <value>
		///   <c>true</c> if clearing device names is requested; otherwise, <c>false</c>.
		/// </value>
		public bool ClearDeviceNames { get; set; }
	}
}
