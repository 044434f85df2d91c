/*
 * Sealed record capturing a finished call: input device, process, mute and enabled flags,
 * duration, model and engine versions, and end time.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

public sealed record CallEndedEvent(
    string InputDeviceName,
    string ProcessName,
    bool IsElrinexMicMuted,
    bool IsElrinexSpeakerMuted,
    TimeSpan CallDuration,
    bool IsElrinexEnabled,
    string ModelVersion,
    string ModelSpecialization,
    string EngineVersion,
    DateTime CallEndTimeUtc);
