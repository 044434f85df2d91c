using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Services
{
    /// <summary>
    /// All members are read-only; selection of the voice is made elsewhere.
    /// </summary>
    public interface IModelService
    {
        /// <summary>
        /// Get the VoiceInfo of the voice currently selected and available for usage; with no such voice, an empty
        /// VoiceInfo of the build's specialization.
        /// </summary>
        VoiceInfo SelectedVoice { get; }
        /// <summary>
        /// Get the version of the selected model.
        /// </summary>
        string ModelVersion { get; }
        /// <summary>
        /// String representation of the model's synthesis algorithm.
        /// </summary>
        string AlgorithmDisplay { get; }
        /// <summary>
        /// String representation of the model's voice processing specialization.
        /// </summary>
        string SpecializationDisplay { get; }
    }
}
