namespace Elrinex.Desktop.Common.Models.Telemetry.Events
{
    /// <summary>
    /// Event to track exceptions caused by Feedback
    /// </summary>
    public sealed record FeedbackExceptionEvent;
}
