/*
 * Parameterless sealed record; it holds no data, so any two instances compare equal.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.ServiceEvents
{
    public sealed record ServiceExitEvent();
}
