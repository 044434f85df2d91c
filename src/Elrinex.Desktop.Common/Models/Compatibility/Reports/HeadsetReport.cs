namespace Elrinex.Desktop.Common.Models.Compatibility.Reports;

/// <summary>
/// Selected input device against the headset benchmark; a headset on neither list is incompatible.
/// </summary>
public class HeadsetReport : ICompatibilityReport
{
    /// <summary>
    /// Starts incompatible with the unknown-headset category, so an unchecked headset never appears
    /// as supported.
    /// </summary>
    public CompatibilityState CompatibilityState { get; set; } = CompatibilityState.Incompatible;

    public CompatibilityCategory CompatibilityCategory { get; set; } = CompatibilityCategory.UnknownHeadset;

    public string CurrentValue { get; set; } = string.Empty;

    public string DisplayIndex { get; set; } = string.Empty;

    public DateTime LastCheckTimeUtc { get; set; }
}
