namespace Elrinex.Desktop.Common.Models.Compatibility.Reports;

/// <summary>
/// CPU make and model; incompatible unless a CPU benchmark supports it.
/// </summary>
public class CpuManufacturerAndModelReport : ICompatibilityReport
{
    /// <summary>
    /// Starts Incompatible, so the CPU reads unsupported unless a check sets another state.
    /// </summary>
    public CompatibilityState CompatibilityState { get; set; } = CompatibilityState.Incompatible;

    public CompatibilityCategory CompatibilityCategory { get; set; } = CompatibilityCategory.Cpu;

    public string CurrentValue { get; set; } = string.Empty;

    public string DisplayIndex { get; set; } = string.Empty;

    public DateTime LastCheckTimeUtc { get; set; }
}
