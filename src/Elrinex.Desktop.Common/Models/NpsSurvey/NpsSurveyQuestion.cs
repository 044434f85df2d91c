/*
 * A survey question with its text and required list of reasons.
 */
namespace Elrinex.Desktop.Common.Models.NpsSurvey;

public class NpsSurveyQuestion
{
    public int QuestionId { get; set; }
    public string QuestionText { get; set; } = string.Empty;
    public required IList<NpsSurveyFeedbackReason> FeedbackReasons { get; set; }
}
