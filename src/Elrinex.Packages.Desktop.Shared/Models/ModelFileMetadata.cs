/*
 * Maps a metadata JSON object with snake-case keys to a minimum engine version string and a
 * dictionary of VoiceInfo entries keyed by string.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Elrinex.Packages.Desktop.Shared.Models;

public class ModelFileMetadata
{
    [JsonPropertyName("min_required_engine_version")]
    public string MinRequiredEngineVersion { get; set; } = string.Empty;

    [JsonPropertyName("models")]
    public Dictionary<string, VoiceInfo> Models { get; set; } = new();
}
