namespace Elrinex.Desktop.Common.Models.Agent
{
    /// <summary>
    /// Agent preference being updated; its name is sent as the preference name.
    /// </summary>
    public enum AgentPreferenceAction
    {
        ElrinexState,
        IncomingElrinexState,
        VoicePreference
    }
}
