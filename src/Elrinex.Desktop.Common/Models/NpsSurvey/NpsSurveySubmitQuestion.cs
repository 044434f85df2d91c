/*
 * One answered question in wire form. The JSON names differ from the C# names.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.NpsSurvey
{
    public class NpsSurveySubmitQuestion
    {
        /// <summary>
        /// Serialized as contentId, not SurveyContentId.
        /// </summary>
        [JsonPropertyName("contentId")]
        public int SurveyContentId { get; set; }

        [JsonPropertyName("answerValue")]
        public string Response { get; set; } = string.Empty;

        /// <summary>
        /// Serialized as contents; it holds full response values rather than bare ids.
        /// </summary>
        [JsonPropertyName("contents")]
        public Collection<NpsResponseValue> FeedbackReasons { get; set; } = new Collection<NpsResponseValue>();
    }
}
