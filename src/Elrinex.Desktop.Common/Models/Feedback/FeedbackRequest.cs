/*
 * Pairs a login id with a FeedbackDetail created eagerly, so it is not null by default.
 */
namespace Elrinex.Desktop.Common.Models.Feedback;

public class FeedbackRequest
{
    public string LoginId { get; set; } = string.Empty;
    public FeedbackDetail FeedbackDetail { get; set; } = new FeedbackDetail();
}
