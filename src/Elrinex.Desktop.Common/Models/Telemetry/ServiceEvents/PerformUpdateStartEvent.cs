/*
 * Immutable sealed record pairing an installer path with a boolean scheduler flag.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.ServiceEvents
{
    public sealed record PerformUpdateStartEvent(string InstallerPath, bool RunByScheduler);
}
