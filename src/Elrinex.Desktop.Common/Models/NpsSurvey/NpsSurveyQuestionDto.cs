/*
 * UI form of a survey question, with its reasons as DTOs.
 */
namespace Elrinex.Desktop.Common.Models.NpsSurvey;

public class NpsSurveyQuestionDto
{
    public int QuestionId { get; set; }
    public string QuestionText { get; set; } = string.Empty;
    public required IList<NpsSurveyFeedbackReasonDto> FeedbackReasons { get; set; }
}
