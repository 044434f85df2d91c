using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models;

/// <summary>
/// Gender of a model voice.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AgentGender
{
    Unknown,
    Female,
    Male
}
