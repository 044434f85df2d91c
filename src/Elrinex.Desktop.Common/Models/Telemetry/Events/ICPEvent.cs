/*
 * Holds one snapshot of a compatibility check as an immutable sealed record. Each checked item is
 * a string value paired with its own CompatibilityState, next to an overall state and the
 * checklist version.
 */
using Elrinex.Desktop.Common.Models.Compatibility;

namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Readings such as core count, clock speed and RAM are kept as strings, and IsAutomatedCheck also
/// accepts null besides true and false.
/// </summary>
public sealed record ICPEvent(
  CompatibilityState TotalCompatibilityState,
  bool? IsAutomatedCheck,
  string ICPCheckListVersion,
  string HeadsetInUse,
  CompatibilityState HeadsetInUseCompatibilityState,
  string DefaultMicrophoneInSystemSounds,
  CompatibilityState DefaultMicrophoneInSystemSoundsCompatibilityState,
  string OperatingSystem,
  CompatibilityState OperatingSystemCompatibilityState,
  string CpuManufacturerAndModel,
  CompatibilityState CpuManufacturerAndModelCompatibilityState,
  string CpuCores,
  CompatibilityState CpuCoresCompatibilityState,
  string CpuBaseClockSpeed,
  CompatibilityState CpuBaseClockSpeedCompatibilityState,
  string CpuGeneration,
  CompatibilityState CpuGenerationCompatibilityState,
  string TotalSystemRAM,
  CompatibilityState TotalSystemRAMCompatibilityState,
  string DialersInUse,
  CompatibilityState DialersInUseCompatibilityState,
  string InstalledApplications,
  CompatibilityState InstalledApplicationsCompatibilityState
);
