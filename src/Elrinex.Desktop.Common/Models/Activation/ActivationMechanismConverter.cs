/*
 * Reads an ActivationMechanism from a JSON string, ignoring case. It falls back to Unknown for a
 * non-string token, an empty string or a name it does not recognise. When writing, it emits the
 * member name as a string.
 */
using Elrinex.Desktop.Common.Services;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Activation
{
    public class ActivationMechanismConverter : JsonConverter<ActivationMechanism>
    {
        public override ActivationMechanism Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {

            var activationMechanism = ActivationMechanism.Unknown;
            // Numbers, null and other non-string tokens skip parsing and give Unknown.
            if (reader.TokenType == JsonTokenType.String)
            {
                var value = reader.GetString();
                if (string.IsNullOrEmpty(value))
                {
                    return activationMechanism;
                }

                // Enum.TryParse also accepts a numeric string such as "7", which yields that
                // underlying value.
                if (Enum.TryParse(value, true, out ActivationMechanism parsedActivationMechanism))
                {
                    activationMechanism = parsedActivationMechanism;
                }
            }

            return activationMechanism;
        }

        public override void Write(Utf8JsonWriter writer, ActivationMechanism value, JsonSerializerOptions options)
        {
            // A named member is written as its name, which Read parses back; a value with no named
            // member is written as its digits in string form.
            writer.WriteStringValue(value.ToString());
        }
    }
}
