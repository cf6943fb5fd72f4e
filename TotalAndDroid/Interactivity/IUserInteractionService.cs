/*
 * Contract for the plugin's dialogs and clipboard reading, most methods taking a native owner
 * window handle. Every method returns void, so any answer reaches the caller only through the
 * Action callback it passes in.
 */
using System;
using System.Collections.Generic;
using AdbByClr.Device;

namespace TotalAndDroid.Interactivity
{
    public interface IUserInteractionService
    {
        void ShowOptionsAndContinuewWith(IntPtr owner, Action<PluginOptions> pluginOptionsAction);
        void GetInstallationOptionsAndContinueWith(IntPtr owner, Action<InstallationOptions> installationAction);
        void ShowMessage(IntPtr owner, string title, string message, string subMessage=null);
        void ShowContextActionsAndContinuewWith(IntPtr owner, Action<string> callback, params string[] actions);
        void GetSelectedFiles(Action<IEnumerable<string>> callback);
        /// <summary>
        /// Has no callback, so any outcome reaches the caller only through side effects.
        /// </summary>
        void ConfirmOperation(IntPtr owner, string path, InteractiveOperation operation);
        void ShowConfirmationMessageAndContinuewWith(IntPtr owner, string title, string message, string subMessage, Action<bool> callback);
        void ShowProgress(IntPtr owner, ProgressOptions progressOptions, bool modal=false);
    }
}
