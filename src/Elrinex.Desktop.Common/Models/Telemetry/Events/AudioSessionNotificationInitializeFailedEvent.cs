namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Logged when audio session notification initialization fails after Core Audio has been initialized.
/// </summary>
public sealed record AudioSessionNotificationInitializeFailedEvent();
