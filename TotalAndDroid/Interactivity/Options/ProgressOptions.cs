namespace TotalAndDroid.Interactivity
{
	using System.Threading;

	/// <summary>
	/// Options for the progress dialog.
	/// </summary>
	public class ProgressOptions
	{
		/// <summary>
		/// Gets or sets the optional progress bar id.
		/// </summary>
		/// <value>The id.</value>
		public int Id { get; set; }

		/// <summary>
		/// Gets or sets the progress dialog title.
		/// </summary>
		/// <value>The title.</value>
		public string Title { get; set; }
		
		/// <summary>
		/// Gets or sets the progress dialog message.
		/// </summary>
		/// <value>The message.</value>
		public string Message { get; set; }
		
		/// <summary>
		/// Gets or sets the progress dialog submessage.
		/// </summary>
		/// <value>The sub message.</value>
		public string SubMessage { get; set; }

		/// <summary>
		/// Gets or sets the cancel token.
		/// </summary>
		/// <value>The cancel token.</value>
		public CancellationTokenSource CancelToken { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the operation is cancellable.
		/// </summary>
		/// <value><c>true</c> if cancellable; otherwise, <c>false</c>.</value>
		public bool Cancelable { get; set; }
	}
}
