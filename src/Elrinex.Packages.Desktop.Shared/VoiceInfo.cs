/*
 * Holds one voice model's settings: display name, specialization, gender, file, version, audio
 * input parameters and model key. VersionString formats the version for display.
 */
using Elrinex.Packages.Desktop.Shared.Extensions;

// ReSharper disable once CheckNamespace
namespace Elrinex.Packages.Desktop.Shared;

public class VoiceInfo
{
    public string DisplayName { get; set; } = string.Empty;

    public VoiceProcessingSpecialization Specialization { get; set; }

    public AgentGender Gender { get; set; }

    public string FileName { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Version "2.1" gives "(ver 2.1)", and an empty Version gives "(ver )".
    /// </summary>
    public string VersionString => $"(ver {Version})";

    public bool IsDefault { get; set; }

    public uint InputSampleRate { get; set; }

    public int VAD { get; set; }

    public bool ALC { get; set; }

    public int VolumeGain { get; set; }

    public uint FramesPerBuffer { get; set; } = 800;

    public string ModelKey { get; set; } = string.Empty;
}
