namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Telemetry payload emitted when outbound audio device selection completes.
/// </summary>
/// <param name="DisplayName">Output device's friendly name shown to the user (or empty when none).</param>
/// <param name="IsAutoSelected"><c>true</c> when we auto-selected (e.g., CABLE A while Elrinex is active), <c>false</c> for manual user selection.</param>
public sealed record OutputDeviceSelectedEvent(
    string DisplayName,
    bool IsAutoSelected);
