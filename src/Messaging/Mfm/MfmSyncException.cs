namespace RallaRia.Core.Messaging.Mfm
{
    using System;
    using Errors;

    /// <summary>
    /// Exception raised when a sync exchange with the MFM server fails
    /// </summary>
    public class MfmSyncException : Exception
    {
        /// <summary>
        /// Creates an exception for the given error information
        /// </summary>
        /// <param name="errorInfo">the information describing the error</param>
        public MfmSyncException(ErrorInfo errorInfo)
            : base(errorInfo.UserError)
        {
            // errorInfo must not be null; its UserError is read before this body runs.
            ErrorInfo = errorInfo;
        }

        /// <summary>
        /// Creates an exception for the given error information and the exception causing it
        /// </summary>
        /// <param name="errorInfo">the information describing the error</param>
        /// <param name="innerException">the exception causing the error</param>
        public MfmSyncException(ErrorInfo errorInfo, Exception innerException)
            : base(errorInfo.UserError, innerException)
        {
            ErrorInfo = errorInfo;
        }

        /// <summary>
        /// The information describing the error
        /// </summary>
        public ErrorInfo ErrorInfo { get; private set; }

        /// <summary>
        /// Returns the detailed message of the error
        /// </summary>
        public override string Message
        {
            // Message returns the detailed text rather than the UserError passed to the base, so
            // ToString and logs show the detailed text.
            get { return DetailedMessage; }
        }

        /// <summary>
        /// The detailed message of the error information
        /// </summary>
        public string DetailedMessage
        {
            get { return ErrorInfo.GetDetailedMessage(); }
        }
    }
}
