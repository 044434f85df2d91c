/*
 * Immutable sealed record of an installer path, an integer exit code and a scheduler flag.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.ServiceEvents
{
    public sealed record PerformUpdateEndEvent(string InstallerPath, int Exitcode, bool RunByScheduler);
}
