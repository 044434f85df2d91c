namespace Elrinex.Desktop.Common.Exceptions;

/// <summary>
/// The single sign-on callback protocol (URI scheme) is not registered.
/// </summary>
public class ElrinexProtocolNotFoundException : Exception
{
    /// <summary>
    /// Only the message text is kept; there is no inner exception.
    /// </summary>
    public ElrinexProtocolNotFoundException(string message, string protocol) : base(message)
    {
    }
}
