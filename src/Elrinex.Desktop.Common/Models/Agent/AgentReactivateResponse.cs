/*
 * Deserialized reactivation reply that AgentActivateResponse also extends. It holds success and
 * message, agent details, access and refresh tokens with optional expiries and creation time,
 * login and session-check flags, and the last machine used. Its members are init-only, so they are
 * fixed once deserialization or an object initializer has set them.
 */
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Services;
using System;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Agent
{
    public class AgentReactivateResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; init; }

        [JsonPropertyName("message")]
        public string Message { get; init; }

        [JsonPropertyName("agentInfo")]
        public AgentInfo AgentInfo { get; init; }

        [JsonPropertyName("accessToken")]
        public string AccessToken { get; init; }

        [JsonPropertyName("refreshToken")]
        public string RefreshToken { get; init; }

        [JsonPropertyName("accessTokenExpiry")]
        public DateTime? AccessTokenExpiry { get; init; }

        [JsonPropertyName("refreshTokenExpiry")]
        public DateTime? RefreshTokenExpiry { get; init; }

        [JsonPropertyName("createdAt")]
        public DateTime? CreatedAt { get; init; }

        [JsonPropertyName("isLoggedIn")]
        public bool IsLoggedIn { get; init; }

        [JsonPropertyName("isSessionCheck")]
        public bool IsSessionCheck { get; init; }

        [JsonPropertyName("lastMachine")]
        public string LastMachine { get; init; }

        /// <summary>
        /// ModelType is the one settable member here; ProductTypeConverter parses it, and it stays
        /// Unknown when modelType is missing.
        /// </summary>
        [JsonPropertyName("modelType")]
        [JsonConverter(typeof(ProductTypeConverter))]
        public ProductType ModelType { get; set; } = ProductType.Unknown;
    }
}
