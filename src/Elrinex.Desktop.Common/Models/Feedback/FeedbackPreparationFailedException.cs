/*
 * Raised with a message when feedback cannot be prepared.
 */
namespace Elrinex.Desktop.Common.Models.Feedback;

public class FeedbackPreparationFailedException : Exception
{
    public FeedbackPreparationFailedException(string message) : base(message)
    {
    }
}
