/*
 * Immutable sealed record pairing an update version string with an error message.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.ServiceEvents
{
    public sealed record MonitorUpdateFailedWaitingForServiceEvent(string UpdateVersion, string ErrorMessage);
}
