using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Telemetry payload emitted when incoming (headset-side) Elrinex processing is disabled.
/// </summary>
/// <param name="Context">Incoming audio path context.</param>
/// <param name="Reason">Incoming disable reason.</param>
/// <param name="AgentReason">Normalized cross-platform agent reason string.</param>
public sealed record ElrinexDisabledIncomingEvent(
    SynthesisContext Context,
    DisabledIncomingReason Reason,
    string AgentReason);
