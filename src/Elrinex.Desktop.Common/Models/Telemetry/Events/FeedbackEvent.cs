namespace Elrinex.Desktop.Common.Models.Telemetry.Events
{
    /// <summary>
    /// Feedback Telemetry. 
    /// </summary>
    /// <param name="SentimentType">ElrinexConstants.SentimentType</param>
    /// <param name="AttachmentId">Attachment Id</param>
    /// <param name="Description">Description</param>
    /// <param name="IsAutomatedFeedback">Whether telemetry event is auto generated</param>
    public sealed record FeedbackEvent(int SentimentType,
        string AttachmentId,
        string Description,
        bool IsAutomatedFeedback = false);
}
