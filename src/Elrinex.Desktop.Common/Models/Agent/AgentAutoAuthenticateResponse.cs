/*
 * Deserialized auto-authentication reply: a success flag, the agent's details, and a product type
 * parsed by ProductTypeConverter that stays Unknown when modelType is absent.
 */
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Services;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Agent
{
    public class AgentAutoAuthenticateResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; init; }

        [JsonPropertyName("agentInfo")]
        public AgentInfo AgentInfo { get; init; }

        [JsonPropertyName("modelType")]
        [JsonConverter(typeof(ProductTypeConverter))]
        public ProductType ModelType { get; set; } = ProductType.Unknown;
    }
}
