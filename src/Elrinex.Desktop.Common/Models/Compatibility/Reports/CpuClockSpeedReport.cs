namespace Elrinex.Desktop.Common.Models.Compatibility.Reports;

/// <summary>
/// CPU clock speed (MHz) against the matching CPU benchmark; incompatible unless the benchmark's minimum is met.
/// </summary>
public class CpuClockSpeedReport : ICompatibilityReport
{
    /// <summary>
    /// Starts Incompatible, kept when no benchmark matches or the clock speed is below its minimum.
    /// </summary>
    public CompatibilityState CompatibilityState { get; set; } = CompatibilityState.Incompatible;

    public CompatibilityCategory CompatibilityCategory { get; set; } = CompatibilityCategory.Cpu;

    public string CurrentValue { get; set; } = string.Empty;

    public string DisplayIndex { get; set; } = string.Empty;

    public DateTime LastCheckTimeUtc { get; set; }
}
