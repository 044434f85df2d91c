namespace Elrinex.Desktop.Common.Models.UI;

/// <summary>
/// A voice-activity-detection level as offered in the debug picker.
/// </summary>
public class AgentVadDisplayItem
{
    public AgentVadDisplayItem(AgentVad vad)
    {
        VAD = vad;
    }

    public AgentVad VAD { get; }

    /// <summary>
    /// Shows the enum member name, so renaming a member changes the label.
    /// </summary>
    public string DisplayName => VAD.ToString();
}
