namespace Elrinex.Desktop.App.Messages
{
    /// <summary>
    /// The event that instructs to reset the feedback submission UI to its basic state that contains list of feedback categories.
    /// </summary>
    public sealed record ResetFeedbackSubmissionMessage();
}
