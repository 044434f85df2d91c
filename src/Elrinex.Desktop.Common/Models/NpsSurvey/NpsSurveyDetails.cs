/*
 * Full survey schedule and display rules, with the question and its reasons. Also counts local
 * skips and the time of the last skip.
 */
namespace Elrinex.Desktop.Common.Models.NpsSurvey;

public class NpsSurveyDetails
{
    public int SurveyId { get; set; }
    public DateTimeOffset StartDate { get; set; }
    public DateTimeOffset EndDate { get; set; }
    public string Title { get; set; } = string.Empty;
    public int MaxAppearancePerDay { get; set; }
    public int MinAppearanceGapInHours { get; set; }
    public bool IsSkippable { get; set; }
    public int MaxSkipsAllowed { get; set; }
    public required NpsSurveyQuestion Question { get; set; }
    public int TimesSkipped { get; set; }
    /// <summary>
    /// DateTime.MinValue until a skip is recorded.
    /// </summary>
    public DateTime LastSkipTime { get; set; }
}
