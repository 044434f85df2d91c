namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Outcome of making the Elrinex speaker the Windows default output device.
/// </summary>
public enum DefaultSpeakerAction
{
    /// <summary>
    /// The zero value means no override was made; the other two record whether an attempted
    /// override succeeded.
    /// </summary>
    NotOverrideDefaultToElrinex,
    OverrideDefaultToElrinexSuccess,
    OverrideDefaultToElrinexFailed
}

/// <summary>
/// Outcome of making the Elrinex microphone the Windows default input device.
/// </summary>
public enum DefaultMicAction
{
    NotOverrideDefaultToElrinex,
    OverrideDefaultToElrinexSuccess,
    OverrideDefaultToElrinexFailed
}
