using System;

namespace Elrinex.Desktop.Common.Exceptions
{
    /// <summary>
    /// The compatibility report could not be submitted to the backend.
    /// </summary>
    public class CompatibilityReportSubmissionFailedException : Exception
    {
        /// <summary>
        /// Only the message text is carried; there is no inner exception.
        /// </summary>
        public CompatibilityReportSubmissionFailedException(string message) : base(message)
        {
        }
    }
}
