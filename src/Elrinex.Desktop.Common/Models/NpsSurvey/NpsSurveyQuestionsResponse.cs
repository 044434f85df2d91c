/*
 * One survey question as returned by the server: id, text, enum type, order and possible values.
 * Each question also nests its own feedbackReasons, and both collections start empty when the JSON
 * omits them.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.NpsSurvey
{
    public class NpsSurveyQuestionsResponse
    {
        [JsonPropertyName("contentId")]
        public int ContentId { get; set; }

        [JsonPropertyName("contentText")]
        public string ContentText { get; set; } = string.Empty;

        /// <summary>
        /// The enum is read from its member name, so the server's names must match NpsFeedbackType.
        /// </summary>
        [JsonPropertyName("contentType")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public NpsFeedbackType ContentType { get; set; }

        [JsonPropertyName("displayOrder")]
        public int DisplayOrder { get; set; }

        [JsonPropertyName("possibleValues")]
        public Collection<NpsPossibleValue> PossibleValues { get; set; } = new Collection<NpsPossibleValue>();

        [JsonPropertyName("feedbackReasons")]
        public Collection<NpsSurveyFeedbackReasonResponse> FeedbackReasons { get; set; } = new Collection<NpsSurveyFeedbackReasonResponse>();
    }
}
