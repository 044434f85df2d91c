namespace Elrinex.Desktop.Common.Models.UI;

/// <summary>
/// A model volume gain as offered in the debug picker.
/// </summary>
public class AgentVolumeGainDisplayItem
{
    public AgentVolumeGainDisplayItem(AgentVolumeGain volumeGain)
    {
        VolumeGain = volumeGain;
    }

    public AgentVolumeGain VolumeGain { get; }

    /// <summary>
    /// Shows the enum member name, so renaming a member changes the label.
    /// </summary>
    public string DisplayName => VolumeGain.ToString();
}
