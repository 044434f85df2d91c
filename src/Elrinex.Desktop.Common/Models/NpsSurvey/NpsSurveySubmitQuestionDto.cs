/*
 * UI form of one answer, where the selected reasons are plain integer ids.
 */
using System.Collections.ObjectModel;

namespace Elrinex.Desktop.Common.Models.NpsSurvey;

public class NpsSurveySubmitQuestionDto
{
    public int SurveyContentId { get; set; }
    public string Response { get; set; } = string.Empty;
    public Collection<int> FeedbackReasons { get; set; } = new Collection<int>();
}
