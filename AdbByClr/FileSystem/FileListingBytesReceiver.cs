/*
 * Decodes raw command output bytes into text and forwards only complete lines to a lines receiver.
 * Any trailing partial line stays in a buffer until more bytes or CompleteAdding arrive. The
 * single Decoder keeps state across AddOutput calls, so a multi-byte character split between two
 * chunks is still decoded correctly.
 */
using AdbByClr.Communication;
using System.Text;
using System.Threading.Tasks;

namespace AdbByClr.FileSystem
{
    public class FileListingBytesReceiver : IOutputBytesReceiver
    {
        IOutputLinesReceiver linesReceiver;
        StringBuilder buffer = new StringBuilder();
        Decoder decoder = Constants.DefaultAdbEncoding.GetDecoder();
        
        public FileListingBytesReceiver ( IOutputLinesReceiver linesreceiver)
        {
            linesReceiver = linesreceiver;            
        }

        public void AddOutput(byte[] data, int offset, int length)
        {
            var chars = new char[decoder.GetCharCount(data, offset, length)];
            var line = new string(chars, 0, decoder.GetChars(data, offset, length, chars, 0));
            if (string.IsNullOrEmpty(line)) return;

            var idx = line.LastIndexOf(System.Environment.NewLine);
            if (idx == -1)
                buffer.Append(line);
            else
            {
                // idx is moved from a position in the new text to the end of the last newline in
                // the buffer after appending. For example, buffer "ab" plus line "c\nd", with a
                // one-character newline, gives 1+2+1=4, so "abc\n" is sent and "d" is kept.
                idx += buffer.Length + System.Environment.NewLine.Length;
                buffer.Append(line);
                var lines = buffer.ToString(0, idx);
                buffer.Remove(0, idx);
                // Empty lines, such as those from consecutive newlines, are dropped here.
                var outLines = lines.Split(new[] { System.Environment.NewLine }, System.StringSplitOptions.RemoveEmptyEntries);
                
                if (outLines.Length > 0)
                    linesReceiver.AddLines(outLines);
            }
        }

        public bool Finished { get { return linesReceiver.Finished; } }

        public Task<OperationResult> CompleteAdding()
        {
            // This flushes a final line that never got a newline before the inner receiver
            // completes.
            if (buffer.Length > 0)
                linesReceiver.AddLine(buffer.ToString());
            return linesReceiver.CompleteAdding();
        }
    }
}
