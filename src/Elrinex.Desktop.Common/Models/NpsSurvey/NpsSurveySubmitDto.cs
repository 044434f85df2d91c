/*
 * Answers collected in the UI for one survey, before conversion to the wire request.
 */
using System.Collections.ObjectModel;

namespace Elrinex.Desktop.Common.Models.NpsSurvey;

public class NpsSurveySubmitDto
{
    public int SurveyId { get; set; }
    public Collection<NpsSurveySubmitQuestionDto> Questions { get; set; } = new Collection<NpsSurveySubmitQuestionDto>();
}
