namespace Elrinex.Desktop.Common.Services
{
    /// <summary>
    /// Logs named markers with the time elapsed since the application started.
    /// </summary>
    public interface IAppTimingService
    {
        /// <summary>
        /// The metadata string is logged as the marker's name.
        /// </summary>
        void LogMarker(string metadata);
    }
}
