namespace Elrinex.Desktop.Common.Models.Agent
{
    /// <summary>
    /// Why an agent is logged out; its name is sent as the deactivation reason.
    /// </summary>
    public enum LogoutReason
    {
        /// <summary>
        /// User is the first member and so the default value.
        /// </summary>
        User,
        KeyedOut,
        ActivatedOnAnotherMachine
    }
}
