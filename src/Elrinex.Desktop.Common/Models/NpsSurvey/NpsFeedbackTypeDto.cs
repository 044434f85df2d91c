namespace Elrinex.Desktop.Common.Models.NpsSurvey;

/// <summary>
/// Content type of a feedback reason shown by the NPS survey window;
/// the rating members group reasons by the rating they belong to.
/// </summary>
public enum NpsFeedbackTypeDto
{
    /// <summary>
    /// Mirrors NpsFeedbackType member for member and in the same order.
    /// </summary>
    None,
    Predefined,
    Text,
    Link,
    LowRating,
    Neutral,
    HighRating
}
