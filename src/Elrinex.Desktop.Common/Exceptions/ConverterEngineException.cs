namespace Elrinex.Desktop.Common;

/// <summary>
/// The native converter engine reported an error.
/// </summary>
public class ConverterEngineException : Exception
{
    /// <summary>
    /// Only the message text is carried; there is no inner exception.
    /// </summary>
    public ConverterEngineException(string message) : base(message)
    {
    }
}
