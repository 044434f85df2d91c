using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Elrinex.Desktop.Common.Models.Authorization;

namespace Elrinex.Desktop.Common.Helpers
{
    /// <summary>
    /// Reads the Elrinex user type of the identity provider's metadata by name, case-insensitively;
    /// anything else is <see cref="Auth0UserType.None"/>.
    /// </summary>
    public class Auth0UserTypeJsonConverter : JsonConverter<Auth0UserType>
    {
        public override Auth0UserType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var userType = Auth0UserType.None;
            if (reader.TokenType == JsonTokenType.String)
            {
                var value = reader.GetString();
                if (!string.IsNullOrEmpty(value) && Enum.TryParse(value, true, out Auth0UserType parsedUserType))
                {
                    userType = parsedUserType;
                }
            }

            return userType;
        }

        public override void Write(Utf8JsonWriter writer, Auth0UserType value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
    }
}
