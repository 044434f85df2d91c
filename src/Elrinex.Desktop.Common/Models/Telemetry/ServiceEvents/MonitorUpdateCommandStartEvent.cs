/*
 * Immutable sealed record holding one update version string, compared by value.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.ServiceEvents
{
    public sealed record MonitorUpdateCommandStartEvent(string UpdateVersion);
}
