using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Services
{
    /// <summary>
    /// Every lookup returns an array rather than a lazy sequence, so the result is fully built
    /// before the call returns.
    /// </summary>
    public interface IModelLocationService
    {
        /// <summary>
        /// Get all voice devices from all model folders
        /// </summary>
        /// <returns>an array of all voices</returns>
        VoiceInfo[] GetAllVoices();

        /// <summary>
        /// Obtain the folder location where the models are stored
        /// </summary>
        string GetModelsPath();

        /// <summary>
        /// Get all voice devices from all model folders for the specified specialization.
        /// </summary>
        /// <returns>an array of voices which are valid for the specified specialization</returns>
        VoiceInfo[] GetModelsForSpecialization(VoiceProcessingSpecialization specialization);
    }
}
