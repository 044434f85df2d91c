using System;

namespace Elrinex.Desktop.Common.Exceptions
{
    /// <summary>
    /// A compatibility checker could not run its check.
    /// </summary>
    public class CompatibilityTestFailedException : Exception
    {
        /// <summary>
        /// Only the message text is carried; there is no inner exception.
        /// </summary>
        public CompatibilityTestFailedException(string message) : base(message)
        {
        }
    }
}
