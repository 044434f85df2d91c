namespace Elrinex.Desktop.Common.Models;

/// <summary>
/// Voice-activity-detection level of a model, chosen by the agent's settings.
/// Model metadata gives it as a number (0-4).
/// </summary>
public enum AgentVad
{
    /// <summary>
    /// Members take the implicit values 0-4, so a metadata number casts to the member of the same
    /// digit.
    /// </summary>
    Vad0,
    Vad1,
    Vad2,
    Vad3,
    Vad4
}
