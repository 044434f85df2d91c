using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Exceptions;

/// <summary>
/// The model file of a voice could not be read by the converter engine.
/// </summary>
public class CorruptedModelException : Exception
{
    /// <summary>
    /// The message names the voice's file and model key, so voice must not be null.
    /// </summary>
    public CorruptedModelException(VoiceInfo voice) : base($"Model file `{voice.FileName}` of voice `{voice.ModelKey}` is corrupted")
    {
    }
}
