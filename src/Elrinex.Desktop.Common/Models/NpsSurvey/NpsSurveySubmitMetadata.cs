/*
 * Metadata sent with a survey submission, serialized under camel-case JSON names.
 */
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.NpsSurvey
{
    public class NpsSurveySubmitMetadata
    {
        [JsonPropertyName("appVersion")]
        public string AppVersion { get; set; } = string.Empty;

        [JsonPropertyName("environment")]
        public string Environment { get; set; } = string.Empty;

        [JsonPropertyName("submittedAtTimestampUtc")]
        public DateTimeOffset SubmittedAtTimestampUtc { get; set; }

        /// <summary>
        /// The only nullable member, so a submission can go without a user id.
        /// </summary>
        [JsonPropertyName("userId")]
        public string? UserId { get; set; }
    }
}
