/*
 * JSON body of a survey read with System.Text.Json, with each property bound to a camel-case name.
 * Strings and the question collection start empty, so an absent field leaves them empty rather
 * than null. The appearance and skip limits are plain integers that stay 0 when absent.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.NpsSurvey
{
    /// <summary>
    /// Survey returned by GET /api/Survey/{id}.
    /// </summary>
    public class NpsSurveyDetailsResponse
    {
        [JsonPropertyName("surveyId")]
        public int SurveyId { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("startDate")]
        public DateTimeOffset StartDate { get; set; }

        [JsonPropertyName("endDate")]
        public DateTimeOffset EndDate { get; set; }

        /// <summary>
        /// Together with the gap in hours and the allowed skips, this limits how often the survey
        /// appears. Each value is taken from the response as is.
        /// </summary>
        [JsonPropertyName("maxAppearancePerDay")]
        public int MaxAppearancePerDay { get; set; }

        [JsonPropertyName("minAppearanceGapInHours")]
        public int MinAppearanceGapInHours { get; set; }

        [JsonPropertyName("maxSkipsAllowed")]
        public int MaxSkipsAllowed { get; set; }

        [JsonPropertyName("questions")]
        public Collection<NpsSurveyQuestionsResponse> Questions { get; set; } = new Collection<NpsSurveyQuestionsResponse>();
    }
}
