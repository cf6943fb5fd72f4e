namespace AdbByClr.Device
{
    using AdbByClr.Communication;

    /// <summary>
    /// Reads the result of pm install: Success, Failure [INSTALL_FAILED_ALREADY_EXISTS] or another Failure
    /// </summary>
    public class InstallReceiver : OperationResultLinesReceiver
    {
        /// <summary>
        /// Starts as Failed, so output with no Success or Failure line counts as a failure.
        /// </summary>
        public InstallReceiver()
            : base(OperationResult.Failed)
        {
        }

        public override void AddLine(string line)
        {
            base.AddLine(line);
            // Only the first Success or Failure line decides the result. Later lines still reach
            // the base.
            if (this.resultFound)
            {
                return;
            }

            if (line.StartsWith("Success"))
            {
                this.resultFound = true;
                this.result = OperationResult.Success;
            }
            else if (line.StartsWith("Failure"))
            {
                this.resultFound = true;
                // An already installed package gets Exists, so callers can tell it from other
                // failures.
                this.result = line.Contains("INSTALL_FAILED_ALREADY_EXISTS") ? OperationResult.Exists : OperationResult.Failed;
            }
        }
    }
}
