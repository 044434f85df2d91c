using System.ComponentModel;

namespace Elrinex.Desktop.Common.Models.Feedback;

/// <summary>
/// Reasons offered for positive feedback.
/// </summary>
public enum PositiveFeedbackType
{
    [Description("Other")]
    Other
}
