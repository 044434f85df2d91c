/*
 * Display wrapper around any enum feedback value. FeedbackDisplay looks up the description only
 * for the two feedback enum types.
 */
using System.Runtime.CompilerServices;

namespace Elrinex.Desktop.Common.Models.Feedback;
public class FeedbackItem
{
    public FeedbackItem(Enum feedbackType)
    {
        FeedbackType = feedbackType;
    }

    public Enum FeedbackType { get; }

    public string FeedbackDisplay
    {
        get
        {
            // The exact runtime type is matched, so an enum of any other type shows as "Other".
            if (FeedbackType.GetType() == typeof(PositiveFeedbackType))
                return ((PositiveFeedbackType)FeedbackType).GetDescription();

            if (FeedbackType.GetType() == typeof(NegativeFeedbackType))
                return ((NegativeFeedbackType)FeedbackType).GetDescription();

            return "Other";
        }
    }
}
