/*
 * Reasons for positive feedback, each carrying its display text in a Description attribute.
 */
using System.ComponentModel;

namespace Elrinex.Desktop.Common.Models.Feedback;

/// <summary>
/// Reasons offered for positive feedback.
/// </summary>
public enum PositiveFeedbackType
{
    /// <summary>
    /// Other is declared first, so it is the enum's default value 0.
    /// </summary>
    [Description("Other")]
    Other,

    [Description("Background noise is removed")]
    BackgroundNoiseRemoved,

    [Description("My voice sounds clear")]
    VoiceSoundsClear,

    [Description("Easy to use")]
    EasyToUse
}
