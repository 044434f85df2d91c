/*
 * A sealed positional record of fifteen values: six strings, five booleans and four values of the
 * AgentGender, AgentVad, AgentVolumeGain and VoiceProcessingSpecialization types.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Equality compares all fifteen members, so two instances that differ only in, say,
/// OutputDeviceName are unequal.
/// </summary>
public sealed record AudioPipelineStartedEvent(
    string ModelVersion,
    AgentGender VoiceType,
    AgentVad VAD,
    AgentVolumeGain VolumeGain,
    bool ALC,
    string FileName,
    string ModelKey,
    VoiceProcessingSpecialization Specialization,
    string InputDeviceName,
    string OutputDeviceName,
    string EngineVersion,
    bool WasElrinexMicrophoneMuted,
    bool WasElrinexSpeakerMuted,
    bool IsInputDeviceMuted,
    bool IsIncomingSynthesisAbilityEnabled
);
