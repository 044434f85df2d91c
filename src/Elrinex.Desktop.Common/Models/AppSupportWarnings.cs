using System.ComponentModel;

namespace Elrinex.Desktop.Common.Models;

/// <summary>
/// Conditions shown in the taskbar tooltip when the app cannot work as intended.
/// </summary>
public enum AppSupportWarnings
{
    /// <summary>
    /// The Description text is what the tooltip shows.
    /// </summary>
    [Description("Elrinex is off")]
    SynthesisOff,

    [Description("Input microphone is not supported")]
    InputMicNotSupported
}
