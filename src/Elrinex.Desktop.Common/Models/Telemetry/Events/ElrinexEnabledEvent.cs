using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Telemetry payload emitted when Elrinex processing becomes enabled.
/// </summary>
/// <param name="Context">Outbound audio path context.</param>
/// <param name="Reason">Baseline mic-side enable reason.</param>
/// <param name="Specialization">Voice-processing specialization mode.</param>
public sealed record ElrinexEnabledEvent(
    SynthesisContext Context,
    EnabledReason Reason,
    VoiceProcessingSpecialization Specialization);
