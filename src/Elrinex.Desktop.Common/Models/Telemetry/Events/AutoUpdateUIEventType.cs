namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Update prompt shown to the user.
/// </summary>
public enum AutoUpdateUIEventType
{
    /// <summary>
    /// PendingRestart is the zero value and therefore the default of an unset type.
    /// </summary>
    PendingRestart,
    PendingRestartScheduled,
    ForcedRestart
}
