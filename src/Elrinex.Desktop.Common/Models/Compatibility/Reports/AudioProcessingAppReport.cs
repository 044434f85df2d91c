/*
 * Mutable report whose defaults describe an unsupported audio-processing finding until its creator
 * sets other values.
 */
namespace Elrinex.Desktop.Common.Models.Compatibility.Reports;

/// <summary>
/// Unsupported audio-processing apps found among the audio drivers.
/// </summary>
public class AudioProcessingAppReport : ICompatibilityReport
{
    /// <summary>
    /// Starts Incompatible, unlike AudioSessionAppReport's None, so an unchanged instance already
    /// reports a problem.
    /// </summary>
    public CompatibilityState CompatibilityState { get; set; } = CompatibilityState.Incompatible;

    public CompatibilityCategory CompatibilityCategory { get; set; } = CompatibilityCategory.AudioProcessingApp;

    public string CurrentValue { get; set; } = string.Empty;

    public string DisplayIndex { get; set; } = string.Empty;

    /// <summary>
    /// Stays default(DateTime) unless its creator sets it.
    /// </summary>
    public DateTime LastCheckTimeUtc { get; set; }
}
