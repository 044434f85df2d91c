/*
 * Custom Auth0 metadata: team, a user id read from elrinexId, a workspace key, and a user type
 * parsed by Auth0UserTypeJsonConverter that stays None when the field is absent.
 */
using Elrinex.Desktop.Common.Helpers;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Authorization
{
    public class Auth0UserMetadata
    {
        [JsonPropertyName("elrinexTeam")]
        public string ElrinexTeam { get; set; }

        [JsonPropertyName("elrinexId")]
        public string UserId { get; set; }

        [JsonPropertyName("elrinexWorkspaceKey")]
        public string ElrinexWorkspaceKey { get; set; }

        [JsonPropertyName("elrinexUserType")]
        [JsonConverter(typeof(Auth0UserTypeJsonConverter))]
        public Auth0UserType ElrinexUserType { get; set; } = Auth0UserType.None;
    }
}
