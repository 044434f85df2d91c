/*
 * Reason shown in the survey UI; IsChecked holds whether the user selected it.
 */
namespace Elrinex.Desktop.Common.Models.NpsSurvey;

public class NpsSurveyFeedbackReasonDto
{
    public int FeedbackReasonId { get; set; }
    public string FeedbackReasonText { get; set; } = string.Empty;
    public NpsFeedbackTypeDto ContentType { get; set; }
    public int DisplayOrder { get; set; }
    public bool IsChecked { get; set; }
}
