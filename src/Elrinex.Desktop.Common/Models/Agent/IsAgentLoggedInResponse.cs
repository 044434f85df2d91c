/*
 * Reply to a logged-in check with success, logged-in and disabled flags and the last machine.
 * StatusCode is excluded from JSON and starts as BackendDown until the caller sets it.
 */
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Agent
{
    public class IsAgentLoggedInResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; init; }

        [JsonPropertyName("isLoggedIn")]
        public bool IsLoggedIn { get; init; }

        [JsonPropertyName("isDisabled")]
        public bool IsDisabled { get; init; }

        [JsonPropertyName("lastMachine")]
        public string LastMachine { get; init; }

        [JsonIgnore]
        public ResponseCode StatusCode { get; set; } = ResponseCode.BackendDown;
    }
}
