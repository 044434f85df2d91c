namespace Elrinex.Desktop.Common.Models.Compatibility;

/// <summary>
/// The issue a report stands for; the compatibility page lists each category once per state.
/// </summary>
public enum CompatibilityCategory
{
    /// <summary>
    /// Cpu is shared by the cores, clock-speed, generation and model reports.
    /// </summary>
    NoHeadset,
    UnknownHeadset,
    DefaultMic,
    OperatingSystem,
    Cpu,
    SystemMemory,
    AudioProcessingApp,
    AudioSessionApp
}
