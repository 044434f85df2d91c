using System;

namespace Elrinex.Desktop.Common.Models.Audio
{
    /// <summary>
    /// Audio samples missing during the last time span.
    /// </summary>
    public class ProcessSamplesMissingEventArgs : EventArgs
    {
        /// <summary>
        /// The timespan window.
        /// </summary>
        public TimeSpan WindowTimeSpan { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessSamplesMissingEventArgs"/> class.
        /// </summary>
        /// <param name="windowTimeSpan">The timespan window.</param>
        public ProcessSamplesMissingEventArgs(TimeSpan windowTimeSpan)
        {
            // Stored exactly as passed, with no range check. Handlers cannot assume a positive
            // window.
            WindowTimeSpan = windowTimeSpan;
        }
    }
}
