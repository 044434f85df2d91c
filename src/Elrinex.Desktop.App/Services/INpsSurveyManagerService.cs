/*
 * Contract for submitting or skipping an NPS survey, each returning Task<bool>, plus a settable
 * pending-survey flag.
 */
using System.Threading.Tasks;
using Elrinex.Desktop.Common.Models.NpsSurvey;

namespace Elrinex.Desktop.App.Services;

public interface INpsSurveyManagerService
{
    public bool IsActiveSurveyPending { get; set; }

    Task<bool> SubmitSurveyAsync(NpsSurveySubmitDto surveySubmitDto);

    Task<bool> SkipSurveyAsync();
}
