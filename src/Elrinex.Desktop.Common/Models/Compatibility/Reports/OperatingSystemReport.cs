namespace Elrinex.Desktop.Common.Models.Compatibility.Reports;

/// <summary>
/// Operating system version; incompatible unless it meets the operating system benchmark.
/// </summary>
public class OperatingSystemReport : ICompatibilityReport
{
    /// <summary>
    /// Starts incompatible, so a version that was never checked is never shown as meeting the
    /// benchmark.
    /// </summary>
    public CompatibilityState CompatibilityState { get; set; } = CompatibilityState.Incompatible;

    public CompatibilityCategory CompatibilityCategory { get; set; } = CompatibilityCategory.OperatingSystem;

    public string CurrentValue { get; set; } = string.Empty;

    public string DisplayIndex { get; set; } = string.Empty;

    public DateTime LastCheckTimeUtc { get; set; }
}
