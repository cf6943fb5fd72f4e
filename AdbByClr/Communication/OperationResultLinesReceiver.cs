/*
 * Stores every output line and turns the first line carrying a known error text into an
 * OperationResult, which CompleteAdding later hands back. The result starts as Success or the
 * constructor's value. AddLine changes it at most once, because resultFound or Finished then stop
 * further checks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AdbByClr.Communication {
    public class OperationResultLinesReceiver: IOutputLinesReceiver {
        protected OperationResult result;
        protected bool resultFound;

        public OperationResultLinesReceiver() {
            result = OperationResult.Success;
            Lines = new List<string>();
        }

        public OperationResultLinesReceiver(OperationResult initialResult) {
            result = initialResult;
            Lines = new List<string>();
        }

        public List<string> Lines               { get; set; }
        public virtual bool Finished            { get; set; }

        /// <summary>
        /// Setting Finished makes later AddLine calls store lines without classifying them. The
        /// returned task is already complete, so awaiting it never waits.
        /// </summary>
        public Task<OperationResult> CompleteAdding() {
            this.Finished = true;
            return Task.FromResult(this.result);
        }

        public virtual void AddLine(string line) {
            Lines.Add(line);
            // The line is stored before this check, so Lines holds everything, including blank
            // lines and lines that arrive after the result was fixed.
            if (Finished || resultFound || String.IsNullOrEmpty(line) || String.IsNullOrWhiteSpace(line)) {
                return;
            }
            // The checks run in this order and the first hit wins: a line containing both not
            // found and Permission denied yields NotFound. Matching is case-sensitive.
            if (line.IndexOf(Constants.NotFoundText) != -1 || line.IndexOf(Constants.FileOrDirectoryNotFound) != -1) {
                resultFound = true;
                result = OperationResult.NotFound;
                return;
            }
            if (line.IndexOf(Constants.PermissionDeniedReplyText) != -1 || line.IndexOf(Constants.AccessDeniedReplyText) != -1) {
                resultFound = true;
                result = OperationResult.PermissionsDenied;
                return;
            }
            if (line.IndexOf(Constants.DeviceOfflineReplyText) != -1) {
                resultFound = true;
                result = OperationResult.DeviceOffline;
            }
        }

        public void AddLines(IEnumerable<string> lines) {
            foreach (var line in lines) {
                AddLine(line);
            }
        }
    }
}
