using System.ComponentModel;

namespace Elrinex.Desktop.Common.Models.Feedback;

/// <summary>
/// Reasons offered for negative feedback and for turning Elrinex off.
/// The first member is the preselected entry that does not count as a chosen reason.
/// </summary>
public enum NegativeFeedbackType
{
    /// <summary>
    /// Other is the zero value, so an unset field reads as this non-choice; keep it as the first
    /// member.
    /// </summary>
    [Description("Other")]
    Other,

    [Description("I am a native language speaker")]
    NativeLanguageSpeaker,

    [Description("Background noise is not removed")]
    BackgroundNoiseNotRemoved,

    [Description("My voice sounds distorted")]
    VoiceSoundsDistorted,

    [Description("My voice is delayed")]
    VoiceDelayed
}
