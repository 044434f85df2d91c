namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Telemetry payload emitted when a streaming operation fails in the elrinex-soundlib engine.
/// </summary>
/// <param name="Message">Human-readable error message (may be empty).</param>
/// <param name="Direction">Stream direction such as "InOut" or "Output".</param>
public sealed record PaOpenStreamFailedEvent(string Message, string Direction);
