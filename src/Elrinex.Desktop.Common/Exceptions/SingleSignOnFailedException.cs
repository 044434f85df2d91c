namespace Elrinex.Desktop.Common.Exceptions;

/// <summary>
/// Single sign-on failed.
/// </summary>
public class SingleSignOnFailedException : Exception
{
    /// <param name="message">The failure.</param>
    /// <param name="shouldFireTelemetry">Whether the failure is reported to telemetry.</param>
    /// <param name="toastNotificationMessage">Whether the message is shown to the user.</param>
    public SingleSignOnFailedException(string message, bool shouldFireTelemetry, bool toastNotificationMessage) : base(message)
    {
        ShouldFireTelemetry = shouldFireTelemetry;
        ShouldFireNotificationMessage = toastNotificationMessage;
    }

    public bool ShouldFireTelemetry { get; }

    public bool ShouldFireNotificationMessage { get; }
}
