namespace AdbByClr.Communication
{
    using System;
    using System.Linq;

    using AdbByClr.Communication;

    /// <summary>
    /// Represents a result from an IO call to ADB
    /// </summary>
    /// <remarks>
    /// Used internally by <see cref="AdbClient"/> this class may be useful
    /// to consumers of the combined <see cref="AdbByClr"/> library to unsderstand
    /// </remarks>
    public class AdbReply
    {
        #region Private Fields

        /// <summary>
        /// The success of this exchange with the ADB server
        /// </summary>
        private bool ioSuccess;

        /// <summary>
        /// The success value returned from this exchange with the ADB server
        /// </summary>
        private bool okay;

        /// <summary>
        /// The failure value returned tfrom this exchange witth the ADB server
        /// </summary>
        private bool fail;

        /// <summary>
        /// The timeout value returned tfrom this exchange witth the ADB server
        /// </summary>
        private bool timeout;

        /// <summary>
        /// A message returned from the ADB server
        /// </summary>
        private string message;

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets or sets a value indicating whether this IO call succeeded
        /// </summary>
        public bool IOSuccess 
        {
            get => this.ioSuccess;
            set => this.ioSuccess = value; 
        }

        /// <summary>
        /// Gets or sets a value indicating whether the 'OKAY' response was returned from the ADB server
        /// </summary>
        public bool Okay 
        { 
            get => this.okay;
            set => this.okay = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the 'FAIL' response was returned from the ADB server
        /// </summary>
        public bool Fail
        {
            get => this.fail;
            set => this.fail = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the 'TIMEOUT' response was returned from the ADB server
        /// </summary>
        public bool Timeout
        {
            get => this.timeout;
            set => this.timeout = value;
        }

        /// <summary>
        /// Gets or sets a response string value returned from the ADB server
        /// </summary>
        public string Message
        { 
            get => this.message;
            set => this.message = value;
        }

        #endregion Public Properties

        /// <summary>
        /// Decodes the byte array representing a reply from ADB
        /// looking for an OKAY response
        /// </summary>
        /// <param name="reply">a raw UTF ASCII array of bytes returned from a comms call to ADB</param>
        /// <returns>true if the ADB comms reply is okay</returns>
        public static bool IsOkay(byte[] reply)
        {
            if (reply.Length < Constants.OkayReply.Length)
            {
                return false;
            }

            return Constants.OkayReplyBytes.SequenceEqual(reply.Take(Constants.OkayReply.Length));
        }

        /// <summary>
        /// Decodes the byte array representing a reply from ADB
        /// looking for a FAIL response
        /// </summary>
        /// <param name="reply">a raw UTF ASCII array of bytes returned from a comms call to ADB</param>
        /// <returns>true if the ADB comms reply is a failure</returns>
        public static bool IsFail(byte[] reply)
        {
            if (reply.Length < Constants.FailReplyBytes.Length)
            {
                return false;
            }

            return Constants.FailReplyBytes.SequenceEqual(reply.Take(Constants.FailReplyBytes.Length));
        }
    }
}
