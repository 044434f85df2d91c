using System.Text.Json;
using System.Text.Json.Nodes;

namespace Elrinex.Desktop.Common.Helpers;

/// <summary>
/// JSON settings of the backend's responses, and the canonical form of a response that its
/// <c>X-ResponseSignature</c> is computed over.
/// </summary>
public static class Crypto
{
    /// <summary>
    /// Options for reading backend responses (camelCase names, matched case-insensitively) and for writing them
    /// in canonical form.
    /// </summary>
    public static JsonSerializerOptions SerializerOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Serializes <paramref name="value"/> as compact JSON whose object properties, at every level, are ordered
    /// by name (ordinal), so the same data always gives the same text; array items keep their order.
    /// </summary>
    public static string SerializeInOrder<T>(T value)
    {
        var node = JsonSerializer.SerializeToNode(value, SerializerOptions);
        // A null value serializes to no node and is written as the text "null".
        return Order(node)?.ToJsonString(SerializerOptions) ?? "null";
    }

    private static JsonNode? Order(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                var ordered = new JsonObject();
                // Ordinal ordering keeps the text independent of culture. Example: "Zeta" comes
                // before "alpha", because 'Z' (0x5A) is less than 'a' (0x61).
                foreach (var property in obj.OrderBy(p => p.Key, StringComparer.Ordinal).ToList())
                {
                    // Children are rebuilt, not moved, because a JsonNode can belong to only one
                    // parent.
                    ordered[property.Key] = Order(property.Value);
                }

                return ordered;
            case JsonArray array:
                return new JsonArray(array.Select(Order).ToArray());
            default:
                // Values are cloned for the same reason: the source node still owns the original.
                return node?.DeepClone();
        }
    }
}
