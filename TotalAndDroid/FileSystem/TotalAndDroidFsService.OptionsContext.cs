namespace TotalAndDroid.FileSystem
{
    using TotalAndDroid.Interactivity;

    /// <summary>
    /// Offers ADB on Android device features to Total Commander.
    /// </summary>
    public partial class TotalAndDroidFsService
    {
        /// <summary>
        /// Holds the state of the options dialog.
        /// </summary>
        private sealed partial class OptionsContext
        {
            /// <summary>
            /// Applies the chosen options and ends the wait for the options dialog.
            /// </summary>
            /// <param name="options">The chosen options, or null if cancelled.</param>
            public void OnOptionsChosen(PluginOptions options)
            {
                // isWaiting is cleared in finally so the polling loop in ShowOptions ends even if
                // the reset or the save throws.
                try
                {
                    // A null value means the dialog was cancelled, and no setting changes.
                    if (options != null)
                    {
                        if (options.ResetSettings)
                        {
                            Properties.Settings.Default.Reset();
                        }

                        // Clearing replaces the dictionary with an empty one rather than null,
                        // then saves at once.
                        if (options.ClearDeviceNames)
                        {
                            Properties.Settings.Default.DeviceNames = new System.Collections.Specialized.StringDictionary();
                            this.service.SaveSettings();
                        }
                    }
                }
                finally
                {
                    // ShowOptions polls this field and returns once it is false.
                    this.isWaiting = false;
                }
            }
        }
    }
}
