/*
 * Mutable report in the Cpu category, a category it shares with the clock speed, cores and
 * make-and-model reports.
 */
namespace Elrinex.Desktop.Common.Models.Compatibility.Reports;

/// <summary>
/// Intel CPU generation against the matching CPU benchmark.
/// </summary>
public class CpuGenerationReport : ICompatibilityReport
{
    /// <summary>
    /// Defaults to Incompatible, so the state stays Incompatible unless a check sets another one.
    /// </summary>
    public CompatibilityState CompatibilityState { get; set; } = CompatibilityState.Incompatible;

    public CompatibilityCategory CompatibilityCategory { get; set; } = CompatibilityCategory.Cpu;

    public string CurrentValue { get; set; } = string.Empty;

    public string DisplayIndex { get; set; } = string.Empty;

    public DateTime LastCheckTimeUtc { get; set; }
}
