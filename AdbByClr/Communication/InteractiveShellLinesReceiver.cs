/*
 * Collects and classifies shell lines like OperationResultLinesReceiver, and also marks the output
 * finished when a line consists of just the root '#' or the regular '$' prompt character.
 */
using System;

namespace AdbByClr.Communication {
    public class InteractiveShellLinesReceiver: OperationResultLinesReceiver {
        /// <summary>
        /// Sealed, so subclasses such as BusyBoxAvailabilityReceiver keep this plain forwarding of
        /// Finished.
        /// </summary>
        public sealed override bool Finished {
            get {
                return base.Finished;
            }
            set {
                base.Finished = value;
            }
        }

        public override void AddLine(string line) {
            // Runs before the prompt check, so the prompt line itself is still stored while
            // Finished is false.
            base.AddLine(line);
            if (line.Length == 1 && line.IndexOf(CommunicationServiceConstants.RootShellLineTerminator) == 0) {
                Finished = true;
            }
            if (line.Length == 1 && line.IndexOf(CommunicationServiceConstants.RegularShellLineTerminator) == 0) {
                Finished = true;
            }
        }
    }
}
