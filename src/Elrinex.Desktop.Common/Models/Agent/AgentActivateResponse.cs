/*
 * Extends the reactivation reply with a nullable flag read from isAutoUserNew.
 */
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Agent
{
    public class AgentActivateResponse : AgentReactivateResponse
    {
        [JsonPropertyName("isAutoUserNew")] public bool? IsAutoUserNew { get; set; }
    }
}
