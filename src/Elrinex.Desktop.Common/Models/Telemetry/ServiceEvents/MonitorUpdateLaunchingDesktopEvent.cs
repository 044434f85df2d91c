/*
 * Immutable sealed record holding a single update version string, with value-based equality.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.ServiceEvents
{
    public sealed record MonitorUpdateLaunchingDesktopEvent(string UpdateVersion);
}
