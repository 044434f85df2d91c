using System;

namespace Elrinex.Desktop.Common.Exceptions
{
    /// <summary>
    /// The compatibility checklist could not be fetched from the backend.
    /// </summary>
    public class CompatibilityCheckListFetchFailedException : Exception
    {
        /// <summary>
        /// Only the message text is carried; there is no inner exception.
        /// </summary>
        public CompatibilityCheckListFetchFailedException(string message) : base(message)
        {
        }
    }
}
