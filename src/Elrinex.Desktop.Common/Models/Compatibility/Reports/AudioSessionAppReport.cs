namespace Elrinex.Desktop.Common.Models.Compatibility.Reports;

/// <summary>
/// An app with an audio session on the Elrinex microphone against the dialer benchmark.
/// </summary>
public class AudioSessionAppReport : ICompatibilityReport
{
    /// <summary>
    /// Starts None, kept when no app is given; otherwise the checker sets Compatible, Incompatible
    /// or Unknown.
    /// </summary>
    public CompatibilityState CompatibilityState { get; set; } = CompatibilityState.None;

    public CompatibilityCategory CompatibilityCategory { get; set; } = CompatibilityCategory.AudioSessionApp;

    public string CurrentValue { get; set; } = string.Empty;

    public string DisplayIndex { get; set; } = string.Empty;

    public DateTime LastCheckTimeUtc { get; set; }
}
