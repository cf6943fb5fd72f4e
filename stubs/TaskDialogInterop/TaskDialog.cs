// Stands in for the third-party TaskDialogInterop library (Windows/WPF task dialogs, not served by any registry):
// only the members TotalAndDroid's UserInteractionService uses. No window can be shown here, so Show answers
// as a dialog the user dismissed: cancelled, no command or custom button chosen.
namespace TaskDialogInterop
{
    using System;

    public enum TaskDialogCommonButtons
    {
        None,
        Close,
        YesNo
    }

    public enum VistaTaskDialogIcon
    {
        None,
        Shield,
        Information
    }

    public enum TaskDialogSimpleResult
    {
        None,
        Cancel,
        Yes
    }

    public interface IActiveTaskDialog
    {
        void SetProgressBarMarquee(bool startMarquee, int speed);

        void SetProgressBarRange(int minRange, int maxRange);

        void SetProgressBarPosition(int newPosition);

        void SetMainInstruction(string mainInstruction);

        void SetWindowTitle(string title);

        void SetContent(string content);

        void Close();
    }

    public class TaskDialogNotificationArgs
    {
    }

    public delegate bool TaskDialogCallback(IActiveTaskDialog dialog, TaskDialogNotificationArgs args, object callbackData);

    public class TaskDialogOptions
    {
        public IntPtr NativeOwner;
        public string Title;
        public string MainInstruction;
        public string Content;
        public bool AllowDialogCancellation;
        public string[] CommandButtons;
        public string[] CustomButtons;
        public TaskDialogCommonButtons CommonButtons;
        public VistaTaskDialogIcon MainIcon;
        public bool ShowMarqueeProgressBar;
        public bool ShowProgressBar;
        public bool EnableCallbackTimer;
        public TaskDialogCallback Callback;
    }

    public class TaskDialogResult
    {
        public int? CommandButtonResult;
        public int? CustomButtonResult;
        public TaskDialogSimpleResult Result;
    }

    public static class TaskDialog
    {
        public static TaskDialogResult Show(TaskDialogOptions options)
        {
            return new TaskDialogResult { Result = TaskDialogSimpleResult.Cancel };
        }
    }
}
