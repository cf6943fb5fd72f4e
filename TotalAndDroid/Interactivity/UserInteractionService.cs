/*
 * Shows the plugin's Windows task dialogs and reads the clipboard, handing each result to a
 * caller-supplied callback instead of returning it. Most dialog methods first pass a call to
 * themselves to EnsureDialogThread. When the caller is not on a thread named "Dialog", that call
 * is re-run on a new STA thread with that name and the method returns at once. On the new thread
 * the check fails and the body runs, so callbacks execute on the dialog thread after the dialog
 * closes. A cancelled choice yields null, or false for confirmations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using AdbByClr.Device;
using TaskDialogInterop;
using TotalAndDroid.Properties;

namespace TotalAndDroid.Interactivity
{
    #region "Auxilliary enums"

    /// <summary>
    /// Operations ConfirmOperation can be asked about; only DeleteSelectedFiles triggers any action
    /// there.
    /// </summary>
    public enum InteractiveOperation
    {
        None,
        DeleteFiles,
        DeleteSelectedFiles
    }

    #endregion

    #region "UserInteractionService and Interface"

    /// <summary>
    /// The MEF Export attribute publishes this class to containers under the
    /// IUserInteractionService contract.
    /// </summary>
    [Export(typeof (IUserInteractionService))]
    public class UserInteractionService : IUserInteractionService
    {
        #region Methods

        /// <summary>
        /// Returns true after scheduling action on a new Dialog thread, telling the caller to
        /// return immediately; returns false when already on such a thread, so the caller continues
        /// inline. The test is by thread name only, and the caller does not wait for the scheduled
        /// work.
        /// </summary>
        public bool EnsureDialogThread(Action action)
        {
            if (Thread.CurrentThread.Name != "Dialog")
            {
                RunAsDialogThread(() => action());
                return true;
            }
            else
                return false;
        }

        private void RunAsDialogThread(Action taskAction)
        {
            // STA is required by System.Windows.Clipboard, which throws on other apartment states.
            // The thread is not joined, so this method returns without waiting for taskAction.
            var dialogThread = new Thread(() => taskAction())
                               {
                                   Name = "Dialog",
                                   ApartmentState = ApartmentState.STA
                               };

            dialogThread.Start();
        }


        public void GetInstallationOptionsAndContinueWith(IntPtr owner, Action<InstallationOptions> installationAction)
        {
            if (EnsureDialogThread(() => GetInstallationOptionsAndContinueWith(owner, installationAction)))
                return;

            var td = new TaskDialogOptions();
            td.NativeOwner = owner;
            td.Title = "Instalar aplicação Android";
            td.MainInstruction = "Por favor escolha uma opção de instalação:";
            td.Content = "";
            td.AllowDialogCancellation = true;
            td.CommandButtons = new[] {"Normal", "No &cartão SD", "&Reinstalar", "Reinstal&ar no Cartão SD", "Cancelar"};
            td.MainIcon = VistaTaskDialogIcon.Shield;

            var taskDialog = TaskDialog.Show(td);

            InstallationOptions options = null;

            // A dismissed dialog (Escape or close box, allowed by AllowDialogCancellation) gives a
            // null index, mapped to 4, Cancelar, so options stays null and the callback receives
            // null. Index 3 sets both flags: reinstall onto the SD card.
            switch (taskDialog.CommandButtonResult ?? 4)
            {
                case 0:
                    options = new InstallationOptions();
                    break;
                case 1:
                    options = new InstallationOptions();
                    options.InstallOnSdcard = true;
                    break;
                case 2:
                    options = new InstallationOptions();
                    options.Reinstall = true;
                    break;
                case 3:
                    options = new InstallationOptions();
                    options.Reinstall = true;
                    options.InstallOnSdcard = true;
                    break;
                case 4:
                    break;
            }

            installationAction(options);
        }


        public void GetSelectedFiles(Action<IEnumerable<string>> callback)
        {
            if (EnsureDialogThread(() => GetSelectedFiles(callback)))
                return;

            // Stays empty, so the callback gets an empty sequence when the clipboard holds no file
            // drop, holds something other than a string array, or throws.
            var selectedFiles = Enumerable.Empty<string>();

            try
            {
                new Action(() => // own method: a missing PresentationCore (Mono) is caught here
                {
                // "FileDrop" is the clipboard format used for copied files, stored as an array of
                // paths.
                if (Clipboard.ContainsData("FileDrop"))
                {
                    var paths = Clipboard.GetData("FileDrop") as string[];
                    if (paths != null)
                        selectedFiles = paths;
                }
                })();
            }
            catch
            {
            }

            callback(selectedFiles);
        }


        public void ShowMessage(IntPtr owner, string title, string message, string subMessage = null)
        {
            if (EnsureDialogThread(() => ShowMessage(owner, title, message, subMessage)))
                return;

            // No callback, so the caller cannot learn when this dialog closes.
            TaskDialog.Show(new TaskDialogOptions
                            {
                                NativeOwner = owner,
                                Title = title,
                                MainInstruction = message,
                                Content = subMessage,
                                CommonButtons = TaskDialogCommonButtons.Close,
                                MainIcon = VistaTaskDialogIcon.Information
                            });
        }


        public void ShowConfirmationMessageAndContinuewWith(IntPtr owner, string title, string message, string subMessage, Action<bool> callback)
        {
            if (EnsureDialogThread(() => ShowConfirmationMessageAndContinuewWith(owner, title, message, subMessage, callback)))
                return;

            var confirm = TaskDialog.Show(new TaskDialogOptions
                                          {
                                              NativeOwner = owner,
                                              Title = title,
                                              MainInstruction = message,
                                              Content = subMessage,
                                              CommonButtons = TaskDialogCommonButtons.YesNo,
                                              MainIcon = VistaTaskDialogIcon.Shield
                                          });

            // Any result other than Yes yields false.
            callback(confirm.Result == TaskDialogSimpleResult.Yes);
        }


        public void ShowContextActionsAndContinuewWith(IntPtr owner, Action<string> callback, params string[] actions)
        {
            if (EnsureDialogThread(() => ShowContextActionsAndContinuewWith(owner, callback, actions)))
                return;

            var td = new TaskDialogOptions();
            td.NativeOwner = owner;
            td.Title = "Instalar aplicação Android";
            td.MainInstruction = string.Format("TotalAndDroid para TotalCMD v{0}", Assembly.GetExecutingAssembly().GetName().Version);
            td.Content = "Escolha a ação que pretende realizar";
            td.AllowDialogCancellation = true;
            // The appended Cancelar sits at index actions.Length, one past the last action, which
            // the check below relies on.
            td.CommandButtons = actions.Concat(Enumerable.Repeat("Cancelar", 1)).ToArray();
            td.MainIcon = VistaTaskDialogIcon.Shield;

            var taskDialog = TaskDialog.Show(td);
            // Example: actions {"Instalar", "Copiar"} give three buttons; result 1 passes
            // "Copiar", while result 2 (Cancelar) or null (dismissed) passes null. With no actions
            // only Cancelar exists and the callback always gets null.
            if (taskDialog.CommandButtonResult != null && taskDialog.CommandButtonResult < td.CommandButtons.Count() - 1)
                callback(actions[taskDialog.CommandButtonResult.Value]);
            else
                callback(null);
        }


        public void ShowProgress(IntPtr owner, ProgressOptions progressOptions, bool modal = false)
        {
            // Modal requests always start a fresh Dialog thread, even from an existing one, where
            // the call runs with modal false. A non-modal call made on a Dialog thread shows the
            // dialog inline, blocking that thread until it closes.
            if (modal)
            {
                RunAsDialogThread(() => ShowProgress(owner, progressOptions, false));
                return;
            }

            if (EnsureDialogThread(() => ShowProgress(owner, progressOptions, false)))
                return;
            
            // The Id at opening; the timer callback compares against it to detect changes made to
            // progressOptions after the dialog opened. Since lastId is not reassigned, once Id
            // differs the texts are re-applied on every tick.
            var lastId = progressOptions.Id;

            var td = new TaskDialogOptions();
            td.NativeOwner = owner;
            td.Title = progressOptions.Title;
            td.MainInstruction = progressOptions.Message; ;
            td.Content = progressOptions.SubMessage;
            td.MainIcon = VistaTaskDialogIcon.Information;
            td.ShowMarqueeProgressBar = true;
            td.ShowProgressBar = true;

            // Both variants get one custom button at index 0; only the cancelable one also lets
            // Escape or the close box dismiss the dialog.
            if (progressOptions.Cancelable)
            {
                td.AllowDialogCancellation = true;
                td.CustomButtons = new[] {"Cancelar"};
            }
            else
            {
                td.AllowDialogCancellation = false;
                td.CustomButtons = new[] {"Fechar"};
            }

            td.EnableCallbackTimer = true;

            var isMarquee = false;

            td.Callback = (activeTaskDialog, args, dat) =>
                          {
                              // First tick only: switches the bar into marquee mode and fills the
                              // 0-100 range, guarded by isMarquee.
                              if (!isMarquee)
                              {
                                  activeTaskDialog.SetProgressBarMarquee(true,2);
                                  activeTaskDialog.SetProgressBarRange(0,100);
                                  activeTaskDialog.SetProgressBarPosition(100);
                                  isMarquee = true;
                              }

                              if (lastId != progressOptions.Id)
                              {
                                  activeTaskDialog.SetMainInstruction(progressOptions.Message);
                                  activeTaskDialog.SetWindowTitle(progressOptions.Title);
                                  activeTaskDialog.SetContent(progressOptions.SubMessage);
                              }
                              // Cancellation requested elsewhere closes the dialog from the timer,
                              // letting Show return below.
                              if (progressOptions.CancelToken.IsCancellationRequested)
                                  activeTaskDialog.Close();
                              return false;
                          };

            var taskDialog = TaskDialog.Show(td);
            // With one custom button the result can only be 0 or null. The token is therefore
            // cancelled whenever the dialog closes, whether the user pressed Cancelar or Fechar,
            // dismissed it, or the timer closed it.
            if ((taskDialog.CustomButtonResult ?? 0) == 0)
                progressOptions.CancelToken.Cancel();
        }


        public void ShowOptionsAndContinuewWith(IntPtr owner, Action<PluginOptions> pluginOptionsAction)
        {
            if (EnsureDialogThread(() => ShowOptionsAndContinuewWith(owner, pluginOptionsAction)))
                return;

            var td = new TaskDialogOptions();
            td.NativeOwner = owner;
            td.Title = "Opções TotalAndDroid";
            td.MainInstruction = string.Format("TotalAndDroid para TotalCMD v{0}", Assembly.GetExecutingAssembly().GetName().Version);
            td.Content = "Escolha a ação que pretende realizar";
            td.AllowDialogCancellation = true;
            td.CommandButtons = new[] {"Repor Defeitos", "Limpar Dispositivos", "Cancelar"};
            td.MainIcon = VistaTaskDialogIcon.Shield;

            var taskDialog = TaskDialog.Show(td);

            PluginOptions options = null;

            // A dismissed dialog gives null, mapped to the last index, 2 (Cancelar), leaving
            // options null for the callback; 0 and 1 each set one flag.
            switch (taskDialog.CommandButtonResult ?? td.CommandButtons.Length-1)
            {
                case 0:
                    options = new PluginOptions();
                    options.ResetSettings = true;
                    break;
                case 1:
                    options = new PluginOptions();
                    options.ClearDeviceNames = true;
                    break;
                case 2:
                    break;
            }

            pluginOptionsAction(options);

        }


        public void ConfirmOperation(IntPtr owner, string path, InteractiveOperation operation)
        {
            // Only DeleteSelectedFiles has an effect: clearing the clipboard removes the FileDrop
            // list that GetSelectedFiles reads. This runs on the caller's thread, not a Dialog
            // thread, so any failure, such as the clipboard refusing a non-STA thread, is
            // swallowed.
            switch (operation)
            {
                case InteractiveOperation.DeleteSelectedFiles:
                    try
                    {
                        new Action(() => Clipboard.Clear())(); // own method: a missing PresentationCore (Mono) is caught here
                    } catch{}
                    break;
            }
        }



        #endregion  
    }

    #endregion
}
