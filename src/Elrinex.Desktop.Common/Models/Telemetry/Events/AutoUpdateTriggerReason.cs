namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// What started the install of a downloaded update.
/// </summary>
public enum AutoUpdateTriggerReason
{
    /// <summary>
    /// AutoLaunch is the zero value and therefore the default of an unset reason.
    /// </summary>
    AutoLaunch,
    Forced,
    Manual,
    UserChoice
}
