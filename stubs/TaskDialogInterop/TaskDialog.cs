// Stands in for the third-party TaskDialogInterop library (Windows/WPF task dialogs, not served by any registry):
// only the members TotalAndDroid's UserInteractionService uses. No window can be shown here, so the terminal is the
// dialog: Show prints the texts and the numbered buttons and reads the chosen number from standard input (an empty
// line or the end of input dismisses it); a dialog with a callback timer (progress) reads nothing, calls its callback
// about every 200 ms and ends when the callback closes it.
namespace TaskDialogInterop
{
    using System;
    using System.Threading;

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
        Yes,
        No,
        Close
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
            var result = new TaskDialogResult { Result = TaskDialogSimpleResult.Cancel };
            Console.WriteLine("[{0}] {1}", options.Title, options.MainInstruction);
            if (!string.IsNullOrEmpty(options.Content))
            {
                Console.WriteLine(options.Content);
            }

            if (options.EnableCallbackTimer)
            {
                var active = new ActiveTaskDialog { Title = "[" + options.Title + "]", MainInstruction = options.MainInstruction, Content = options.Content };
                while (!active.Closed)
                {
                    options.Callback(active, new TaskDialogNotificationArgs(), null);
                    Thread.Sleep(200);
                }

                Console.WriteLine("[{0}] closed", options.Title);
                return result;
            }

            string[] buttons = options.CommandButtons ?? options.CustomButtons
                ?? (options.CommonButtons == TaskDialogCommonButtons.YesNo ? new[] { "Yes", "No" } : new[] { "Close" });
            for (int i = 0; i < buttons.Length; i++)
            {
                Console.WriteLine("  {0} {1}", i + 1, buttons[i].Replace("&", string.Empty));
            }

            int choice = 0;
            string line;
            do
            {
                Console.Write("choice (1-{0}, empty to dismiss)> ", buttons.Length);
                line = Console.ReadLine();
            }
            while (!string.IsNullOrWhiteSpace(line) && !(int.TryParse(line, out choice) && choice >= 1 && choice <= buttons.Length));

            // An empty line or the end of input gives Cancel even when AllowDialogCancellation is
            // false, whereas the real dialog then offers no way out but its buttons.
            if (string.IsNullOrWhiteSpace(line))
            {
                return result;
            }

            if (options.CommandButtons != null)
            {
                result.CommandButtonResult = choice - 1;
            }
            else if (options.CustomButtons != null)
            {
                result.CustomButtonResult = choice - 1;
            }
            else
            {
                result.Result = options.CommonButtons != TaskDialogCommonButtons.YesNo ? TaskDialogSimpleResult.Close
                    : choice == 1 ? TaskDialogSimpleResult.Yes : TaskDialogSimpleResult.No;
            }

            return result;
        }

        private class ActiveTaskDialog : IActiveTaskDialog
        {
            public bool Closed;
            public string Title, MainInstruction, Content;

            /// <summary>
            /// The three progress-bar setters do nothing here, while the library's active dialog
            /// moves the progress bar shown in its window.
            /// </summary>
            public void SetProgressBarMarquee(bool startMarquee, int speed)
            {
            }

            public void SetProgressBarRange(int minRange, int maxRange)
            {
            }

            public void SetProgressBarPosition(int newPosition)
            {
            }

            public void SetMainInstruction(string mainInstruction)
            {
                Print(ref this.MainInstruction, mainInstruction);
            }

            public void SetWindowTitle(string title)
            {
                Print(ref this.Title, "[" + title + "]");
            }

            public void SetContent(string content)
            {
                Print(ref this.Content, content);
            }

            public void Close()
            {
                this.Closed = true;
            }

            private static void Print(ref string last, string text)
            {
                if (text != last && !string.IsNullOrEmpty(text))
                {
                    Console.WriteLine(text);
                }

                last = text;
            }
        }
    }
}
