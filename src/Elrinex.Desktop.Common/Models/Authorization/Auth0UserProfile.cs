using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Authorization
{
    /// <summary>
    /// User profile claim of the identity provider's login result.
    /// </summary>
    public class Auth0UserProfile
    {
        /// <summary>
        /// Names must match the claim's JSON keys exactly; System.Text.Json matches them
        /// case-sensitively by default.
        /// </summary>
        [JsonPropertyName("auth0UserId")]
        public string? Auth0UserId { get; set; }

        [JsonPropertyName("elrinexId")]
        public string? ElrinexId { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }
    }
}
