/*
 * Deserialized heartbeat reply with success, disabled and login-expired flags. Its AppConfig
 * starts as a default instance, so it is non-null when appConfig is absent from the JSON.
 */
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Agent
{
    public class AgentHeartbeatResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("isDisabled")]
        public bool IsDisabled { get; set; }

        [JsonPropertyName("isLoginExpired")]
        public bool IsLoginExpired { get; set; }

        [JsonPropertyName("appConfig")]
        public AppConfig AppConfig { get; set; } = new AppConfig();
    }
}
