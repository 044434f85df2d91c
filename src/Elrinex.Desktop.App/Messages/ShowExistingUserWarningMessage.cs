namespace Elrinex.Desktop.App.Messages
{
    /// <summary>
    /// The event that instructs to show existing user warning in <see cref="WarningReportPage"/>.
    /// </summary>
    /// <param name="LastMachineUsed">The name of the machine last used for activation.</param>
    /// <param name="ActivationKeyUsed">The key used for activation.</param>
    public sealed record ShowExistingUserWarningMessage(string LastMachineUsed, string ActivationKeyUsed);
}
