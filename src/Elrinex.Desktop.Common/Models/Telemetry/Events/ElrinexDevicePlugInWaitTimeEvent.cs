namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Telemetry payload for elrinex_device_plugin_wait_time events.
/// </summary>
/// <param name="Reason">Wait reason (e.g., "sound_service_not_available" or "vad_detection").</param>
/// <param name="DurationSec">Duration in seconds.</param>
public sealed record ElrinexDevicePlugInWaitTimeEvent(string Reason, double DurationSec);
