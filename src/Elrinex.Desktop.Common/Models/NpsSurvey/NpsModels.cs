using System;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.NpsSurvey
{
    /// <summary>
    /// Maps to possible selectable value for a <see cref="NpsSurvey"/> answer.
    /// </summary>
    public class NpsPossibleValue
    {
        /// <summary>
        /// Gets or sets the order in which answer should be displayed.
        /// </summary>
        [JsonPropertyName("displayOrder")]
        public int DisplayOrder { get; set; }

        /// <summary>
        /// Gets or sets the value for an answer.
        /// </summary>
        [JsonPropertyName("value")] public string Value { get; set; } = string.Empty;
    }

    /// <summary>
    /// Maps to an answer submitted by a voice agent for an <see cref="NpsSurvey"/>.
    /// </summary>
    public class NpsResponseValue
    {
        /// <summary>
        /// Gets or sets content Id for an <see cref="NpsSurvey"/>.
        /// </summary>
        [JsonPropertyName("contentId")]
        public int ContentId { get; set; }

        /// <summary>
        /// Gets or sets selected answer value for an <see cref="NpsSurvey"/>.
        /// </summary>
        [JsonPropertyName("answerValue")]
        public string AnswerValue { get; set; } = "true";
    }

    /// <summary>
    /// Maps to a request sent to backend when skipping a new <see cref="NpsSurvey"/>.
    /// </summary>
    public class NpsSkipSurveyRequest
    {
        /// <summary>
        /// Gets or sets a uniue Id of the <see cref="NpsSurvey"/> being skipped.
        /// </summary>
        [JsonPropertyName("surveyId")]
        public int SurveyId { get; set; }

        /// <summary>
        /// Gets or sets the agent id of the voice agent.
        /// </summary>
        [JsonPropertyName("agentId")]
        public int AgentId { get; set; }

        /// <summary>
        /// Gets or sets time in utc when survey was skipped.
        /// </summary>
        [JsonPropertyName("skipTime")]
        public DateTime SkipTimeUtc { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="Login.LoginId"/> of the voice agent.
        /// </summary>
        [JsonPropertyName("loginId")]
        public string LoginId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Maps to configuration used when displaying a <see cref="NpsSurvey"/>.
    /// </summary>
    public class NpsSurveyConfig
    {
        /// <summary>
        /// Gets or sets a value indicating whether survey is skippable.
        /// </summary>
        [JsonPropertyName("isSkippable")]
        public bool IsSkippable { get; set; }

        /// <summary>
        /// Gets or sets the last time when an <see cref="NpsSurvey"/> was skipped.
        /// </summary>
        [JsonPropertyName("lastSkipTime")]
        public DateTime LastSkipTimeUtc { get; set; }

        /// <summary>
        /// Gets or sets count of number of times an <see cref="NpsSurvey"/> wass skipped.
        /// </summary>
        [JsonPropertyName("timesSkipped")]
        public int TimesSkipped { get; set; }

        /// <summary>
        /// Gets or sets maximum times an <see cref="NpsSurvey"/> can be skipped.
        /// </summary>
        [JsonPropertyName("maxSkips")]
        public int MaxSkipsAllowed { get; set; }

        /// <summary>
        /// Gets or sets the id of the most recent survey that was submitted.
        /// </summary>
        [JsonPropertyName("latestSurveyId")]
        public int LatestSurveyId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether an agent
        /// has submitted a response to the latest <see cref="NpsSurvey"/>.
        /// </summary>
        [JsonPropertyName("isSubmitted")]
        public bool IsSubmitted { get; set; }

        /// <summary>
        /// Gets or sets start date of an <see cref="NpsSurvey"/> in utc.
        /// </summary>
        [JsonPropertyName("startDate")]
        public DateTimeOffset StartDateInUtc { get; set; }

        /// <summary>
        /// Gets or sets end date of an <see cref="NpsSurvey"/> in utc.
        /// </summary>
        [JsonPropertyName("endDate")]
        public DateTimeOffset EndDateInUtc { get; set; }

        /// <summary>
        /// Gets or sets maximum apperance of an <see cref="NpsSurvey"/> per day.
        /// </summary>
        [JsonPropertyName("maxAppearancePerDay")]
        public int MaxAppearancePerDay { get; set; }

        /// <summary>
        /// Gets or sets minimum gap time in hours between two apperances of an <see cref="NpsSurvey"/>.
        /// </summary>
        [JsonPropertyName("minAppearanceGapInHours")]
        public int MinAppearanceGapInHours { get; set; }
    }
}
