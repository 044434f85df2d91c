/*
 * Immutable telemetry payload holding the offered version and its download address, both as
 * strings.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.ServiceEvents;

public sealed record ServiceInstallerDownloadStartEvent(
    string AvailableVersion,
    string DownloadUri
);
