namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Logged when SA automatically configures or restores the Windows default microphone endpoint.
/// </summary>
/// <param name="Action">The configuration action that SA attempted.</param>
public record AutoConfigureElrinexAsDefaultMicEvent(DefaultMicAction Action);
