namespace Elrinex.Desktop.Common.Models;

/// <summary>
/// Input volume gain of a model. Model metadata gives it as a number.
/// </summary>
public enum AgentVolumeGain
{
    /// <summary>
    /// The only member, value 0.
    /// </summary>
    VolGain0
}
