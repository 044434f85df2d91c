namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Why the application exited.
/// </summary>
public enum TerminationReason
{
    /// <summary>
    /// Normal is the zero value and therefore the default when no reason was set.
    /// </summary>
    Normal,
    WindowsSessionEnding
}
