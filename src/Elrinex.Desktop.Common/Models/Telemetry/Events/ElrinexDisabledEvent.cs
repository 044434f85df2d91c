using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Telemetry payload emitted when Elrinex processing is disabled.
/// </summary>
/// <param name="Context">Outbound audio path context.</param>
/// <param name="Reason">Baseline mic-side disabled reason.</param>
/// <param name="AgentReason">Normalized cross-platform agent reason string.</param>
public sealed record ElrinexDisabledEvent(
    SynthesisContext Context,
    DisabledReason Reason,
    string AgentReason);
