namespace Elrinex.Desktop.Common.Models.Compatibility.Reports;

/// <summary>
/// Default input device of the system; incompatible unless it is the Elrinex microphone.
/// </summary>
public class DefaultMicReport : ICompatibilityReport
{
    /// <summary>
    /// Starts incompatible, so a report whose check never set a state is not reported as
    /// compatible.
    /// </summary>
    public CompatibilityState CompatibilityState { get; set; } = CompatibilityState.Incompatible;

    public CompatibilityCategory CompatibilityCategory { get; set; } = CompatibilityCategory.DefaultMic;

    public string CurrentValue { get; set; } = string.Empty;

    public string DisplayIndex { get; set; } = string.Empty;

    public DateTime LastCheckTimeUtc { get; set; }
}
