/*
 * Parses listing lines into FileEntry objects in parallel and exposes them as a blocking stream.
 * Each added line starts a task that runs the parser and adds any successful result to a
 * BlockingCollection. A consumer enumerating FileEntires blocks until entries arrive.
 * CompleteAdding must follow the last line: it waits for the parse tasks and then closes the
 * collection, which ends the enumeration. Entries may come out in a different order than their
 * lines.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using AdbByClr.Communication;

namespace AdbByClr.FileSystem
{
    public class FileListingReceiver : IOutputLinesReceiver
    {
        readonly IFileEntryParser parser;
        readonly CancellationToken cancellationToken;
        readonly List<Task> parseTasks = new List<Task>();
        readonly BlockingCollection<FileEntry> fileEntries = new BlockingCollection<FileEntry>();

        public FileListingReceiver ( IFileEntryParser fileEntryParser, CancellationToken cancelToken)
        {
            this.cancellationToken = cancelToken;
            this.parser = fileEntryParser;
        }

        public IEnumerable<FileEntry> FileEntires { get { return fileEntries.GetConsumingEnumerable(); } }

        public void AddLine(string line)
        {
            // Passing the token means a task that has not started when cancellation is requested
            // never runs its parse.
            Task t = Task.Factory.StartNew ( () => this.AddParsed ( line), this.cancellationToken);
            parseTasks.Add (t);
        }

        public void AddLines(IEnumerable<string> lines)
        {
            // Select is lazy; AddRange enumerates it, and that is what actually starts the tasks.
            var tasks = lines.Select(x => Task.Factory.StartNew( () => this.AddParsed ( x), this.cancellationToken));
            parseTasks.AddRange(tasks);
        }

        void AddParsed ( string line)
        {
            FileEntry entry;
            if (parser.TryParseFileEntry ( line, out entry))
                this.fileEntries.Add ( entry);
        }

        /// <summary>
        /// Always false, so this receiver never asks its sender to stop delivering lines.
        /// </summary>
        public bool Finished { get { return false; } }

        public async Task<OperationResult> CompleteAdding ()
        {
            try
            {
                if( parseTasks.Count > 0)
                    await Task.WhenAll(parseTasks.ToArray());
            }
            catch (TaskCanceledException)
            {
                // parse tasks not started before the cancellation
            }
            // This runs even after cancellation, so a consumer of FileEntires stops waiting
            // instead of blocking forever.
            fileEntries.CompleteAdding();
            return cancellationToken.IsCancellationRequested ? OperationResult.Canceled : OperationResult.Success;
        }
    }
}
