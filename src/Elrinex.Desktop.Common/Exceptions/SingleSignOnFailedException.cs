namespace Elrinex.Desktop.Common.Exceptions;

/// <summary>
/// Single sign-on failed.
/// </summary>
public class SingleSignOnFailedException : Exception
{
    /// <param name="message">The failure.</param>
    /// <param name="shouldFireTelemetry">Whether the failure is reported to telemetry.</param>
    /// <param name="shouldFireNotificationMessage">Whether the message is shown to the user.</param>
    public SingleSignOnFailedException(string message, bool shouldFireTelemetry, bool shouldFireNotificationMessage) : base(message)
    {
        // Both flags are read-only after construction, so a caught instance always carries the
        // choices made where it was thrown.
        ShouldFireTelemetry = shouldFireTelemetry;
        ShouldFireNotificationMessage = shouldFireNotificationMessage;
    }

    public bool ShouldFireTelemetry { get; }

    public bool ShouldFireNotificationMessage { get; }
}
