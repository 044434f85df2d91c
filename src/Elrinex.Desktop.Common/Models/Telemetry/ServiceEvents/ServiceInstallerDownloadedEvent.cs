/*
 * Immutable record holding the available version as a System.Version, not a string as in the other
 * records, plus a download URI string.
 */
using System;

namespace Elrinex.Desktop.Common.Models.Telemetry.ServiceEvents
{
    public sealed record ServiceInstallerDownloadedEvent(Version AvailableVersion, string DownloadUri);
}
