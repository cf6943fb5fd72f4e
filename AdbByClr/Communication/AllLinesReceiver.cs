namespace AdbByClr.Communication
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// A base implementation for IOutputLinesReceiver
    /// this receiver gets all the lines received and puts them into a list
    /// </summary>
    public class AllLinesReceiver : IOutputLinesReceiver
    {
        /// <summary>
        /// Gets or sets the list of strings received.
        /// </summary>
        public List<string> Lines { get => this.lines; set => this.lines = value; }

        /// <summary>
        /// A value to be returned when the adding of lines has completed
        /// </summary>
        protected OperationResult result;

        /// <summary>
        /// The list of strings received
        /// </summary>
        private List<string> lines;

        /// <summary>
        /// Whether the receiver has been completed
        /// </summary>
        private bool finished;

        /// <summary>
        /// Gets or sets a property to check if the receiver has been completed
        /// </summary>
        public bool Finished { get => this.finished; set => this.finished = value; }

        /// <summary>Initializes a new instance of the <see cref="AllLinesReceiver"/> class.</summary>
        public AllLinesReceiver()
        {
            this.result = OperationResult.Success;
            this.Lines = new List<string>();
        }

        /// <summary>
        /// Raises an event after all lines having been added
        /// </summary>
        /// <returns>
        /// A task object that can be awaited
        /// </returns>
        public Task<OperationResult> CompleteAdding()
        {
            return Task.FromResult(this.result);
        }

        /// <summary>
        /// Adds a line
        /// </summary>
        /// <param name="line">
        /// The line value
        /// </param>
        public virtual void AddLine(string line)
        {
            this.Lines.Add(line);
            if (line.Length == 1)
            {
                if (line.IndexOf(CommunicationServiceConstants.RootShellLineTerminator) == 0)
                {
                    this.Finished = true;
                }
            }

            if (line.Length == 1 && line.IndexOf(CommunicationServiceConstants.RegularShellLineTerminator) == 0)
            {
                this.Finished = true;
            }
        }

        /// <summary>
        /// Add an enumeration of lines
        /// </summary>
        /// <param name="lines">enumerable collection of strings</param>
        public void AddLines(IEnumerable<string> lines)
        {
            this.Lines.AddRange(lines);
        }
    }
}
