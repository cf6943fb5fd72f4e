namespace TotalAndDroid.Interactivity
{
	/// <summary>
	/// Model the token for the installation progress
	/// </summary>
	public class InstallationToken
	{
		/// <summary>
		/// Gets or sets the message to display.
		/// </summary>
		/// <value>The message to display.</value>
		public string Message { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the installation is finished.
		/// </summary>
		/// <value>
		///   <c>true</c> if installation is finished; otherwise, <c>false</c>.
		/// </value>
		public bool Finished { get; set; }
	}
}
