namespace TotalAndDroid.FileSystem
{
	using AdbByClr.Logging;
	using System;
	using System.ComponentModel.Composition;
	using System.Diagnostics;
	using System.IO;
	using System.Net;
	using System.Reflection;
	using System.Text;
	using System.Threading.Tasks;

	/// <summary>
	/// Provides the check for a newer version of the plug-in.
	/// </summary>
	[Export(typeof(IVersionService))]
	public class VersionService : IVersionService
	{
		/// <summary>
		/// Gets or sets the logging service.
		/// </summary>
		/// <value>The logging service.</value>
		[Import(typeof(ILogger))]
		public ILogger Logger { get; set; }

		private static readonly object lockObject = new object();

		/// <summary>
		/// String for the URI to download the new version.
		/// </summary>
		private readonly string NewVersionDownloadUrl = Strings.TotalAndDroidDownloadUrl;

		/// <summary>
		/// String for the URI to get version information.
		/// </summary>
		private readonly string VersionFile = Strings.TotalAndDroidVersionInfoDownloadUrl;

		/// <summary>
		/// Checks if a new version exists and displays a notification if a new version is available.
		/// </summary>
		/// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
		public Task CheckForNewVersionAsync()
		{
			// Return and no check if last check is not older than three days.
			if (DateTime.UtcNow < Properties.Settings.Default.LastUpdateCheckDate + TimeSpan.FromDays(3))
			{
				// Only SaveVersion advances LastUpdateCheckDate, so a failed download or an
				// unparsable version file leaves it unchanged and the next call checks again.
				return Task.FromResult<int>(0);
			}

			WebClient webClient = new WebClient();

			return webClient.DownloadDataTaskAsync(new Uri(VersionFile))
				.ContinueWith(async t =>
				{
					// The continuation runs once the download has finished, whether it succeeded
					// or not, so the client can be released here in every case.
					webClient.Dispose();
					if (t.IsFaulted)
					{
						// Flatten unwraps nested AggregateExceptions so that each inner error is
						// logged.
						Logger.LogException(LogLevel.Error, t.Exception.Flatten());
						return;
					}

					// The file is decoded with the system ANSI code page. Its first line is the
					// version and the rest is the release notes.
					string data = Encoding.Default.GetString(t.Result);

					using (StringReader reader = new StringReader(data))
					{
						var text = reader.ReadLine();
						Version version;
						// An empty file gives null text, which fails here too. Parsing needs two
						// to four numeric parts, e.g. "1.2.3".
						if (!Version.TryParse(text, out version))
						{
							Logger.LogMessage(LogLevel.Info, string.Format(Strings.InvalidVersionInformationMessage, text));
							return;
						}
						string releaseNotes = await reader.ReadToEndAsync();
						this.SaveVersion(version, releaseNotes);
					}
				}).Unwrap();
		}

		/// <summary>
		/// Save the version and the release notes to a storage.
		/// </summary>
		/// <param name="version">The version.</param>
		/// <param name="description">The release notes.</param>
		private void SaveVersion(Version version, string description)
		{
			// The lock is static, so concurrent checks from any instance cannot interleave writes
			// to the shared settings.
			lock (lockObject)
			{
				try
				{
					Properties.Settings.Default.NewVersion = version;
					Properties.Settings.Default.NewVersionDescription = description;
					Properties.Settings.Default.LastUpdateCheckDate = DateTime.UtcNow;
					// The values above are already set in memory, so if Save throws, the three-day
					// throttle still applies for this process.
					Properties.Settings.Default.Save();
				}
				catch (Exception ex)
				{
					Logger.LogException(LogLevel.Error, ex);
				}
			}
		}

		/// <summary>
		/// Gets the available version for the update.
		/// </summary>
		/// <value>The version.</value>
		public Version NewVersion
		{
			get
			{
				return Properties.Settings.Default.NewVersion;
			}
		}

		/// <summary>
		/// Gets the release notes for the available version.
		/// </summary>
		/// <value>The release notes.</value>
		public string NewVersionDescriptions
		{
			get
			{
				return Properties.Settings.Default.NewVersionDescription;
			}
		}

		/// <summary>
		/// Gets a value indicating whether exist a new version.
		/// </summary>
		/// <value><c>true</c> if exist new version; otherwise, <c>false</c>.</value>
		public bool ExistNewVersion
		{
			get
			{
				// System.Version treats an undefined part as lower than zero, so a stored 1.2 is
				// not newer than a running 1.2.0.
				return Properties.Settings.Default.NewVersion != null &&
					Properties.Settings.Default.NewVersion > System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			}
		}

		/// <summary>
		/// Downloads the new version.
		/// </summary>
		public void DownloadNewVersion()
		{
			if (Properties.Settings.Default.NewVersionDescription != null)
			{
				try
				{
					Process.Start(this.NewVersionDownloadUrl);
				}
				catch (Exception ex)
				{
					Logger.LogMessage(LogLevel.Error, Strings.MessageVersionDownloadFailed);
					Logger.LogException(LogLevel.Error, ex);
				}
			}
		}
	}
}
