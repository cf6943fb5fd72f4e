namespace AdbByClr.Device
{
    using System;

    using AdbByClr.Communication;

    /// <summary>
    /// Succeeds unless the command reports a failure
    /// </summary>
    public class SucceedReceiver : OperationResultLinesReceiver
    {
        public override void AddLine(string line)
        {
            base.AddLine(line);
            // Only the first failing line sets the result. "failed" matches case-insensitively
            // anywhere in a line, so "Operation Failed" counts too.
            if (!this.resultFound && (line.StartsWith("Failure") || line.IndexOf("failed", StringComparison.OrdinalIgnoreCase) != -1))
            {
                this.resultFound = true;
                this.result = OperationResult.Failed;
            }
        }
    }
}
