namespace Elrinex.Desktop.Common.Models.Compatibility.Reports;

/// <summary>
/// Total system memory (GB); compatible unless below a threshold of the memory benchmark.
/// </summary>
public class SystemMemoryReport : ICompatibilityReport
{
    /// <summary>
    /// Unlike the other reports, this one starts compatible; only a check that finds memory below
    /// the threshold should lower it.
    /// </summary>
    public CompatibilityState CompatibilityState { get; set; } = CompatibilityState.Compatible;

    public CompatibilityCategory CompatibilityCategory { get; set; } = CompatibilityCategory.SystemMemory;

    public string CurrentValue { get; set; } = string.Empty;

    public string DisplayIndex { get; set; } = string.Empty;

    public DateTime LastCheckTimeUtc { get; set; }
}
