/*
 * Reads shell output lines for one path and extracts a size from them. Each line goes first to the
 * base receiver. Once the result is Success and any stored line mentions the path, a two-field
 * tab-separated line sets FileEntrySize, while a non-numeric size marks the result Failed.
 */
using System.Linq;
using AdbByClr.Communication;

namespace AdbByClr.FileSystem
{
    public class FileEntrySizeLinesReceiver : InteractiveShellLinesReceiver
    {
        readonly string entryPath;
        uint entrySize;

        public FileEntrySizeLinesReceiver(string path) : base()
        {
            // Trailing slashes are trimmed so "dir/" still matches output that prints "dir".
            entryPath = path.TrimEnd('/');
        }

        public uint FileEntrySize { get { return entrySize; } }

        void SetFileEntrySize( uint size)
        {
            entrySize = size;
        }

        public override void AddLine(string line)
        {
            if( this.Finished )
            return;
            
            base.AddLine(line);

            // The path check runs over every line in Lines, not just the current one, so once any
            // line has mentioned the path, later two-field lines are parsed as well.
            if( result == OperationResult.Success && this.Lines.Any( ContainsEntryPath)){

                var tabDelimitedOut = line.Split( new char[]{'\t'}, System.StringSplitOptions.RemoveEmptyEntries);
                // Out format is [size]  [Path]
                if( tabDelimitedOut.Length != 2) return ;

                uint size;
                // For example, "4096\t/sdcard/x" gives 4096. A negative or non-numeric first field
                // marks the result Failed and appends an error line instead.
                if( uint.TryParse( tabDelimitedOut[0], out size)) {
                    
                    resultFound = true;
                    SetFileEntrySize( size);

                } else { 

                    result = OperationResult.Failed;
                    Lines.Add( string.Format("{0}: du returned unknown result: {1}", entryPath, line));
                }
            }
        }

        bool ContainsEntryPath( string line){
            // This is a case-insensitive substring match, so a longer path that contains entryPath
            // also counts.
            return line.IndexOf( this.entryPath, System.StringComparison.OrdinalIgnoreCase) != -1;
        }
    }
}
