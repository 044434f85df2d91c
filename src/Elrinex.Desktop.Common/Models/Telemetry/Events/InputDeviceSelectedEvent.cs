/*
 * Immutable record of an input device's display name and auto-selection flag.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

public sealed record InputDeviceSelectedEvent(
  string DisplayName,
  bool IsAutoSelected
);
