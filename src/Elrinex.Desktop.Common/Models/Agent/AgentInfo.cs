/*
 * Agent profile as the JSON supplies it: login, agent and workspace ids, an optional team,
 * disabled and temporary-password flags, optional timestamps, and nested preferences and app
 * configuration. The nested objects start as default instances.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Agent
{
    public class AgentInfo
    {
        [JsonPropertyName("loginId")]
        public string LoginId { get; set; } = string.Empty;

        [JsonPropertyName("agentId")]
        public int AgentId { get; set; }

        [JsonPropertyName("workspaceId")]
        public int WorkspaceId { get; set; }

        [JsonPropertyName("teamId")]
        public int? TeamId { get; set; }

        [JsonPropertyName("agentName")]
        public string AgentName { get; set; } = string.Empty;

        [JsonPropertyName("isDisabled")]
        public bool IsDisabled { get; set; }

        [JsonPropertyName("isPasswordTemporary")]
        public bool IsPasswordTemporary { get; set; }

        [JsonPropertyName("createdAtUtc")]
        public DateTime? CreatedAtUtc { get; set; }

        [JsonPropertyName("lastSeenUtc")]
        public DateTime? LastSeenUtc { get; set; }

        [JsonPropertyName("agentPreferences")]
        public AgentPreferences AgentPreferences { get; set; } = new AgentPreferences();

        [JsonPropertyName("appConfig")]
        public AppConfig AppConfig { get; set; } = new AppConfig();

        /// <summary>
        /// Builds unescaped name=value pairs for every public property, sorted by name and joined
        /// with "&amp;". A null value prints empty and a nested object uses its own ToString.
        /// Example:
        /// "AgentId=7&amp;AgentName=x&amp;AgentPreferences=Elrinex.Desktop.Common.Models.Agent.AgentPreferences&amp;…&amp;TeamId="
        /// when TeamId is null.
        /// </summary>
        public override string ToString()
            => string.Join(
                "&",
                GetType()
                    .GetProperties()
                    .OrderBy(p => p.Name)
                    .Select(p => p.Name + "=" + (p.GetValue(this)?.ToString() ?? string.Empty))
                );
    }
}
