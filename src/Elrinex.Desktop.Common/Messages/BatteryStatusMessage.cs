namespace Elrinex.Desktop.Common.Messages;

/// <summary>
/// Represents a message indicating that the battery status has changed.
/// </summary>
/// <param name="IsPluggedIn">True if the device is plugged in to power; otherwise, false.</param>

public record BatteryStatusMessage(bool IsPluggedIn);
