/*
 * Decides from shell output whether busybox is present. While no error result has been found, any
 * stored line mentioning busybox in any letter case turns the result into Exists.
 */
using System;
using System.Linq;

using AdbByClr.Communication;

namespace AdbByClr.Device {
    public class BusyBoxAvailabilityReceiver: InteractiveShellLinesReceiver {
        public override void AddLine(string line) {
            // Once a prompt line sets Finished, later lines are neither stored nor checked.
            if (Finished) {
                return;
            }
            base.AddLine(line);
            if (result == OperationResult.Success) {
                if (this.Lines.Any(x => x.IndexOf("busybox", StringComparison.OrdinalIgnoreCase) != -1)) {
                    result = OperationResult.Exists;
                    resultFound = true;
                }
            }
        }
    }
}
