/*
 * Decodes interactive shell output the way OutputBytesReceiver does, and also ends the session
 * when a chunk closes with a shell prompt: a '#' or '$' followed by a space. Ending goes through
 * CompleteAdding, which by default reaches an InteractiveShellLinesReceiver that sets Finished.
 */
using System.Threading.Tasks;

namespace AdbByClr.Communication {
    public class InteractiveShellBytesReceiver: OutputBytesReceiver {
        public InteractiveShellBytesReceiver()
            : this(new InteractiveShellLinesReceiver()) {
        }

        public InteractiveShellBytesReceiver(IOutputLinesReceiver linesReceiver)
            : base(linesReceiver) {
        }

        public override void AddOutput(byte[] data, int offset, int length) {
            if (length == 0) {
                return;
            }
            // The chunk is decoded before the prompt test. The prompt text has no line end, so it
            // stays in the base buffer rather than being sent as a line.
            base.AddOutput(data, offset, length);
            if (length < 2) {
                return;
            }
            // Example: offset 10 and length 5 give lastIndex 14, so bytes 13 and 14 are tested.
            int lastIndex = offset + length - 1;
            if (data.Length >= 2) {
                if (IsPrompt(data[lastIndex - 1], data[lastIndex])) {
                    // Blocks until the lines receiver completes. With the default receiver the
                    // task is already finished, so this returns at once.
                    CompleteAdding().Wait();
                }
            }
        }

        private static bool IsPrompt(byte first, byte second) {
            if (first == (byte)'#' && second == (byte)' ') {
                return true;
            }
            if (first == (byte)'$' && second == (byte)' ') {
                return true;
            }
            return false;
        }
    }
}
