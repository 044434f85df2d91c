namespace Elrinex.Desktop.App.Messages
{
    /// <summary>
    /// The event that instructs to show <see cref="DeactivatePage"/> from <see cref="WarningReportPage"/>.
    /// </summary>
    public sealed record ShowDeactivatePageMessage();
}
