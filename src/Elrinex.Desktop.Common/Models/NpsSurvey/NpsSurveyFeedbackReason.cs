/*
 * One selectable reason for a survey answer, with its text, type and display order.
 */
namespace Elrinex.Desktop.Common.Models.NpsSurvey
{
    public class NpsSurveyFeedbackReason
    {
        public int FeedbackReasonId { get; set; }
        public string FeedbackReasonText { get; set; } = string.Empty;
        public NpsFeedbackType ContentType { get; set; }
        public int DisplayOrder { get; set; }
    }
}
