namespace Elrinex.Desktop.Common.Exceptions;

/// <summary>
/// The application could not start.
/// </summary>
public class ApplicationStartFailedException : Exception
{
    /// <summary>
    /// Only the message text is carried; there is no inner exception.
    /// </summary>
    public ApplicationStartFailedException(string message) : base(message)
    {
    }
}
