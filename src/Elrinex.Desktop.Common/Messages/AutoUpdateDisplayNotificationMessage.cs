namespace Elrinex.Desktop.Common.Messages;

/// <summary>
/// Message indicating that we should display a notification for the auto update.
/// </summary>
public sealed record AutoUpdateDisplayNotificationMessage;
