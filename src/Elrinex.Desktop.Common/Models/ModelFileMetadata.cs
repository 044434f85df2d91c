using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models;

/// <summary>
/// Metadata embedded in a model file: the engine version it needs and its voices by key.
/// </summary>
public class ModelFileMetadata
{
    [JsonPropertyName("min_required_engine_version")]
    public string MinRequiredEngineVersion { get; set; } = string.Empty;

    /// <summary>
    /// Voices keyed as in the file; the dictionary stays empty, not null, when the models key is
    /// absent.
    /// </summary>
    [JsonPropertyName("models")]
    public Dictionary<string, VoiceInfo> Models { get; set; } = new();
}
