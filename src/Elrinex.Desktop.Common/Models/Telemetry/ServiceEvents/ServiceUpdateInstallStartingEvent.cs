/*
 * Immutable telemetry record of the installer path, executable path and download URI, all strings.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.ServiceEvents;

public sealed record ServiceUpdateInstallStartingEvent (
    string InstallerPath,
    string UpdateSystemExePath,
    string DownloadUri
);
