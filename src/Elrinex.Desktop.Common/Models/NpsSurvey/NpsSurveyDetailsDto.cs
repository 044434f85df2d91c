/*
 * Trimmed survey view: id, title, skippable flag and a required question.
 */
namespace Elrinex.Desktop.Common.Models.NpsSurvey;

public class NpsSurveyDetailsDto
{
    public int SurveyId { get; set; }
    public string Title { get; set; } = string.Empty;
    public bool IsSkippable { get; set; }
    public required NpsSurveyQuestionDto Question { get; set; }
}
