using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Telemetry payload emitted when incoming (headset-side) Elrinex processing becomes enabled.
/// </summary>
/// <param name="Context">Incoming audio path context.</param>
/// <param name="Reason">Incoming enable reason.</param>
/// <param name="Specialization">Voice-processing specialization mode.</param>
public sealed record ElrinexEnabledIncomingEvent(
    SynthesisContext Context,
    EnabledIncomingReason Reason,
    VoiceProcessingSpecialization Specialization);
