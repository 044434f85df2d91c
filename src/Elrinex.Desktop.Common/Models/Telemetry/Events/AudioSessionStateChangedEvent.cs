using CoreAudioLib.Enums;

namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Logged when the state of an audio session has changed.
/// </summary>
/// <param name="ProcessName">The name of the process that is currently using the device.</param>
/// <param name="State">The state of the audio session.</param>
/// <param name="IsElrinexEnabled">Whether the Elrinex filter is currently enabled for the audio session.</param>
/// <param name="ModelVersion">The current model version for the audio session.</param>
/// <param name="ModelSpecialization">The model specialization used for the audio session.</param>
/// <param name="IsElrinexMicrophoneMuted">Whether the Elrinex microphone is currently muted.</param>
/// <param name="WasElrinexSpeakerMuted">Whether the Elrinex speaker was muted when the audio session started.</param>
/// <param name="IsInputDeviceMuted">Whether the physical input device was muted when the audio session started.</param>
public record AudioSessionStateChangedEvent(
    string ProcessName,
    AudioSessionState State,
    bool IsElrinexEnabled,
    string ModelVersion,
    VoiceProcessingSpecialization ModelSpecialization,
    bool IsElrinexMicrophoneMuted,
    bool WasElrinexSpeakerMuted,
    bool IsInputDeviceMuted);
