namespace Elrinex.Desktop.Common.Models;

/// <summary>
/// Direction of the audio flow a synthesis state change applies to.
/// </summary>
public enum SynthesisType
{
    /// <summary>
    /// Outgoing is the zero value, so an unset direction defaults to the outgoing flow.
    /// </summary>
    Outgoing,
    Incoming
}
