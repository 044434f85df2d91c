namespace Elrinex.Desktop.App.Messages
{
    /// <summary>
    /// The event that instructs to show <see cref="WarningReportPage"/> via <see cref="WarningDialog"/>.
    /// </summary>
    public sealed record ShowElrinexDisabledWarningMessage();
}
