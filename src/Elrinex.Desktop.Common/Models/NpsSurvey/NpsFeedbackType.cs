namespace Elrinex.Desktop.Common.Models.NpsSurvey;

/// <summary>
/// Content type of an NPS survey item as sent by the backend.
/// </summary>
public enum NpsFeedbackType
{
    /// <summary>
    /// None is the zero value, which is what an unset type reads as.
    /// </summary>
    None,
    Predefined,
    Text,
    Link,
    LowRating,
    Neutral,
    HighRating
}
