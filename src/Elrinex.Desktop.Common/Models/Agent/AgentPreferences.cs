/*
 * Per-agent settings from JSON: an id; toggles for synthesis, incoming synthesis, feedback
 * submission, Alc and auto login; and integer codes for voice, accent and Vad.
 */
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Agent
{
    public class AgentPreferences
    {
        [JsonPropertyName("agentPreferenceId")]
        public int AgentPreferenceId { get; set; }

        [JsonPropertyName("isSynthesisEnabled")]
        public bool IsSynthesisEnabled { get; set; }

        [JsonPropertyName("isIncomingSynthesisEnabled")]
        public bool IsIncomingSynthesisEnabled { get; set; }

        [JsonPropertyName("isFeedbackSubmissionEnabled")]
        public bool IsFeedbackSubmissionEnabled { get; set; }

        [JsonPropertyName("isAlcEnabled")] 
        public bool IsAlcEnabled { get; set; }

        [JsonPropertyName("isAutoLoginEnabled")] 
        public bool IsAutoLoginEnabled { get; set; }

        /// <summary>
        /// Voice, accent and Vad are raw integers, and an absent field leaves 0.
        /// </summary>
        [JsonPropertyName("agentVoice")] 
        public int AgentVoice { get; set; }

        [JsonPropertyName("agentAccent")]
        public int AgentAccent { get; set; }

        [JsonPropertyName("agentVad")]
        public int AgentVad { get; set; }
    }
}
