namespace Elrinex.Desktop.Common.Exceptions;

/// <summary>
/// The activation mechanism could not be determined.
/// </summary>
public class InvalidActivationMechanismException : Exception
{
    /// <summary>
    /// Only the message text is carried; there is no inner exception.
    /// </summary>
    public InvalidActivationMechanismException(string message) : base(message)
    {
    }
}
