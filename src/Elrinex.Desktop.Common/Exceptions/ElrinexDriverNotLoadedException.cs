namespace Elrinex.Desktop.Common.Exceptions;

/// <summary>
/// The Elrinex virtual audio driver is not loaded (its devices were not found).
/// </summary>
public class ElrinexDriverNotLoadedException : Exception
{
    /// <summary>
    /// Only the message text is carried; there is no inner exception.
    /// </summary>
    public ElrinexDriverNotLoadedException(string message) : base(message)
    {
    }
}
