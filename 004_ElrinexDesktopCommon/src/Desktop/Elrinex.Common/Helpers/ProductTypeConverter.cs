using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.Common.Helpers
{
    /// <summary>
    /// Reads a backend product (model) type by name, case-insensitively; anything else is <see cref="ProductType.Unknown"/>.
    /// </summary>
    public class ProductTypeConverter : JsonConverter<ProductType>
    {
        public override ProductType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var productType = ProductType.Unknown;
            if (reader.TokenType == JsonTokenType.String)
            {
                var value = reader.GetString();
                if (!string.IsNullOrEmpty(value) && Enum.TryParse(value, true, out ProductType parsedProductType))
                {
                    productType = parsedProductType;
                }
            }

            return productType;
        }

        public override void Write(Utf8JsonWriter writer, ProductType value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
    }
}
