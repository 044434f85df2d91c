/*
 * Application settings carried in agent and heartbeat data. They cover auto configuration,
 * auto-update settings, synthesis toggle abilities, requested synthesis states, NPS survey
 * settings and whether incompatibility messages are shown.
 */
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Agent
{
    public class AppConfig
    {
        /// <summary>
        /// The constructor runs before deserialization fills fields, so a payload without
        /// isSynthesisToggleAbilityEnabled leaves it true while the other flags stay false.
        /// </summary>
        public AppConfig()
        {
            AutoConfiguration = false;
            IsSynthesisToggleAbilityEnabled = true; // default value
        }

        [JsonPropertyName("autoConfiguration")]
        public bool AutoConfiguration { get; set; }

        [JsonPropertyName("autoUpdate")]
        public AutoUpdateConfig AutoUpdate { get; set; } = new AutoUpdateConfig();

        [JsonPropertyName("isSynthesisToggleAbilityEnabled")]
        public bool IsSynthesisToggleAbilityEnabled { get; set; }

        /// <summary>
        /// The JSON name is shorter than the property name, so renaming either breaks the mapping.
        /// </summary>
        [JsonPropertyName("isIncomingSynthAbilityEnabled")]
        public bool IsIncomingSynthesisAbilityEnabled { get; set; }

        /// <summary>
        /// Both requested states are nullable, so an absent field stays null rather than false.
        /// </summary>
        [JsonPropertyName("requestedSynthState")]
        public bool? RequestedSynthState { get; set; }

        [JsonPropertyName("requestedIncomingSynthState")]
        public bool? RequestedIncomingSynthState { get; set; }

        /// <summary>
        /// Unlike AutoUpdate, this has no default instance and is null when npsConfig is absent.
        /// </summary>
        [JsonPropertyName("npsConfig")]
        public Models.NpsSurvey.NpsSurveyConfig NpsSurveyConfig { get; set; }

        [JsonPropertyName("showIncompatibilityMessages")]
        public bool ShowIncompatibilityMessages { get; set; }
    }
}
