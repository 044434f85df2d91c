using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Helpers
{
    /// <summary>
    /// Reads a backend enum value by name, case-insensitively; a missing, empty or unknown name is the fallback it is given.
    /// Writes the name.
    /// </summary>
    public abstract class EnumNameConverter<TEnum> : JsonConverter<TEnum> where TEnum : struct, Enum
    {
        private readonly TEnum _fallback;

        protected EnumNameConverter(TEnum fallback)
        {
            _fallback = fallback;
        }

        public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Any non-string token gives the fallback.
            if (reader.TokenType == JsonTokenType.String)
            {
                var value = reader.GetString();
                // TryParse also accepts numeric text such as "3" and comma-separated names,
                // including values the enum doesn't define.
                if (!string.IsNullOrEmpty(value) && Enum.TryParse(value, true, out TEnum parsed))
                {
                    return parsed;
                }
            }

            return _fallback;
        }

        public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
        {
            // An undefined value is written as its number in quotes, e.g. "5".
            writer.WriteStringValue(value.ToString());
        }
    }
}
