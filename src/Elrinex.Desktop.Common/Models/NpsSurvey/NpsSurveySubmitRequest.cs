/*
 * Submission body sent for a survey, holding the survey id, the answered questions and metadata.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.NpsSurvey
{
    public class NpsSurveySubmitRequest
    {
        [JsonPropertyName("surveyId")]
        public int SurveyId { get; set; }

        [JsonPropertyName("questions")]
        public Collection<NpsSurveySubmitQuestion> Questions { get; set; } = new Collection<NpsSurveySubmitQuestion>();

        /// <summary>
        /// Created eagerly, so the serialized metadata object is present even when the caller sets
        /// nothing.
        /// </summary>
        [JsonPropertyName("metadata")]
        public NpsSurveySubmitMetadata Metadata { get; set; } = new NpsSurveySubmitMetadata();
    }
}
