/*
 * Sealed positional record pairing an AutoUpdateUIEventType with an optional, nullable Version
 * string.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

public sealed record AutoUpdateAppUIEvent(
    AutoUpdateUIEventType EventType,
    string? Version
);
