namespace Elrinex.Desktop.Common.Services
{
    /// <summary>
    /// Detects calls from the audio sessions of the Elrinex devices.
    /// </summary>
    public interface ICallTrackingService
    {
        /// <summary>
        /// Initialize is the only member, so tracking is set up entirely through it.
        /// </summary>
        void Initialize();
    }
}
