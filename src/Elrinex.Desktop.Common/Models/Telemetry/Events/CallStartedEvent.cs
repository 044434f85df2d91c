/*
 * Sealed record capturing a call's start: input device, process, mute and enabled flags, model and
 * engine versions, and start time.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

public sealed record CallStartedEvent(
    string InputDeviceName,
    string ProcessName,
    bool IsElrinexMicMuted,
    bool IsElrinexSpeakerMuted,
    bool IsElrinexEnabled,
    string ModelVersion,
    string ModelSpecialization,
    string EngineVersion,
    DateTime CallStartTimeUtc);
