namespace Elrinex.Desktop.Common.Exceptions;

/// <summary>
/// The installer id is missing or was rejected by the backend.
/// </summary>
public class InvalidInstallerIdException : Exception
{
    /// <summary>
    /// Only the message text is carried; there is no inner exception.
    /// </summary>
    public InvalidInstallerIdException(string message) : base(message)
    {
    }
}
