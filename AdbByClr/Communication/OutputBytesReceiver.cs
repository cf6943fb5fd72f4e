/*
 * Turns a stream of byte chunks into text lines. Each chunk is decoded and appended to a buffer,
 * and every complete line ending in Environment.NewLine goes to the lines receiver. Any unfinished
 * tail waits for the next chunk. A zero-length chunk marks the end and flushes that tail. Blank
 * and whitespace-only lines are never forwarded.
 */
using System;
using System.Text;
using System.Threading.Tasks;

namespace AdbByClr.Communication {
    public class OutputBytesReceiver: IOutputBytesReceiver {
        private readonly IOutputLinesReceiver linesReceiver;
        private readonly StringBuilder buffer = new StringBuilder();
        /// <summary>
        /// One decoder per receiver keeps its state between calls, so a multi-byte UTF-8 character
        /// split across two chunks is decoded once both parts arrive.
        /// </summary>
        private readonly Decoder decoder = Constants.DefaultAdbEncoding.GetDecoder();

        public OutputBytesReceiver(IOutputLinesReceiver linesreceiver) {
            linesReceiver = linesreceiver;
        }

        public virtual void AddOutput(byte[] data, int offset, int length) {
            if (length == 0) {
                // the stream ended: its last line has no line end
                string last = buffer.ToString();
                if (!String.IsNullOrWhiteSpace(last)) {
                    linesReceiver.AddLine(last);
                }
                buffer.Clear();
                return;
            }
            if (offset > data.Length) {
                throw new InvalidOperationException("Offset is beyond the end of the data.");
            }
            char[] chars = new char[decoder.GetCharCount(data, offset, length)];
            string text = new string(chars, 0, decoder.GetChars(data, offset, length, chars, 0));
            if (String.IsNullOrEmpty(text)) {
                return;
            }
            buffer.Append(text);
            // Example with a two-character newline: buffer ab\r\ncd gives index 2 and line ab,
            // four characters are removed, cd is left, and the loop stops until more text arrives.
            for (int index = buffer.ToString().IndexOf(Environment.NewLine);
                 index != -1 && buffer.Length != 0;
                 index = buffer.ToString().IndexOf(Environment.NewLine)) {
                string line = buffer.ToString(0, index);
                buffer.Remove(0, index + Environment.NewLine.Length);
                if (!String.IsNullOrWhiteSpace(line)) {
                    linesReceiver.AddLine(line);
                }
            }
        }

        public async Task<OperationResult> CompleteAdding() {
            return await linesReceiver.CompleteAdding();
        }

        /// <summary>
        /// Mirrors the lines receiver, so prompt detection done there shows up here.
        /// </summary>
        public bool Finished {
            get {
                return linesReceiver.Finished;
            }
        }
    }
}
