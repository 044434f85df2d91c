/*
 * Immutable sealed record pairing an update version string with an exception message.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.ServiceEvents
{
    public sealed record MonitorUpdateFailedEvent(string UpdateVersion, string ExceptionMessage);
}
