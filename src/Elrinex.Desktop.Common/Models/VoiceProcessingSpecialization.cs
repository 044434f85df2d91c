using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models;

/// <summary>
/// Specialization of a model (the build it belongs to).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum VoiceProcessingSpecialization
{
    /// <summary>
    /// Serialized by member name, so renaming a member breaks values that are stored or received.
    /// </summary>
    VE,
    PHL,
    IND,
    AC,
    AccentEnergy
}

/// <summary>
/// Short code of a specialization as it appears in model file names and the product name.
/// </summary>
public enum VoiceProcessingSpecializationDisplay
{
    NC,
    SA,
    SEA
}
