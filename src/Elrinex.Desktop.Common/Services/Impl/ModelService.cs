/*
 * Exposes the voices for the current specialization setting and works out which one matches the
 * agent's saved choices, along with display strings derived from that voice. Every property
 * recomputes SelectedVoice through IModelLocationService, which reads from disk only the first
 * time a specialization is requested.
 */
using System;
using System.Linq;
using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Services.Impl
{
    public class ModelService : IModelService
    {
        private readonly ICommonSettings _commonSettings;
        private readonly IModelLocationService _modelLocationService;

        public ModelService(
            ICommonSettings commonSettings,
            IModelLocationService modelLocationService)
        {
            _commonSettings = commonSettings;
            _modelLocationService = modelLocationService;
        }

        public VoiceInfo[] GetAvailableVoices()
        {
            // ToArray copies the cached array, so callers cannot replace entries in the shared
            // cache.
            return _modelLocationService.GetModelsForSpecialization(_commonSettings.Specialization).ToArray();
        }

        /// <summary>
        /// All five agent settings must match. If none does, a blank VoiceInfo carrying only the
        /// current specialization is returned, so this is never null.
        /// </summary>
        public VoiceInfo SelectedVoice =>
            GetAvailableVoices().FirstOrDefault(x => x.Gender == _commonSettings.AgentGender &&
                                            x.ALC == _commonSettings.AgentALC &&
                                            x.VAD == _commonSettings.AgentVad &&
                                            x.VolumeGain == _commonSettings.AgentVolumeGain &&
                                            x.TAO.Tao == _commonSettings.AgentTao.Tao)
            ?? new VoiceInfo { Specialization = _commonSettings.Specialization };

        public string ModelVersion => SelectedVoice.Version;

        public string AlgorithmDisplay
        {
            get
            {
                switch (SelectedVoice.Specialization)
                {
                    case VoiceProcessingSpecialization.AC:
                        return "Noise Cancellation";
                    default:
                        // This covers every non-AC specialization, including the blank fallback
                        // voice.
                        return "Accent Translation";
                }
            }
        }

        public string SpecializationDisplay
        {
            get
            {
                switch (SelectedVoice.Specialization)
                {
                    case VoiceProcessingSpecialization.IND:
                        return "(SA)";
                    case VoiceProcessingSpecialization.PHL:
                        return "(SEA)";
                    case VoiceProcessingSpecialization.VE:
                        return "(Global)";
                    default:
                        // Any specialization other than IND, PHL or VE shows no suffix.
                        return string.Empty;
                }
            }
        }
    }
}
