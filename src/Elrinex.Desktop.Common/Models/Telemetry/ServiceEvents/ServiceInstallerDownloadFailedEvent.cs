/*
 * Immutable sealed record of an error message, an available version string and a download URI
 * string.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.ServiceEvents
{
    public sealed record ServiceInstallerDownloadFailedEvent(string ErrorMessage, string AvailableVersion, string DownloadUri);
}
