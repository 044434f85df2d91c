/*
 * Settings of one voice. Its strings start empty, TAO starts at Tao0, and the buffer size starts
 * at 800.
 */
namespace Elrinex.Desktop.Common.Models;

/// <summary>
/// A voice (model variant) described by a model file's metadata.
/// </summary>
public class VoiceInfo
{
    public string DisplayName { get; set; } = string.Empty;

    public VoiceProcessingSpecialization Specialization { get; set; }

    public AgentGender Gender { get; set; }

    public string FileName { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public bool IsDefault { get; set; }

    /// <summary>
    /// Unsigned, so a negative sample rate cannot be stored.
    /// </summary>
    public uint InputSampleRate { get; set; }

    public AgentVad VAD { get; set; }

    public bool ALC { get; set; }

    public AgentVolumeGain VolumeGain { get; set; }

    public AgentTao TAO { get; set; } = AgentTao.Tao0;

    /// <summary>
    /// Stays at 800 frames per buffer unless it is set.
    /// </summary>
    public uint FramesPerBuffer { get; set; } = 800;

    public string ModelKey { get; set; } = string.Empty;
}
