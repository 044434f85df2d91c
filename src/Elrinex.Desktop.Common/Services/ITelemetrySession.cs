namespace Elrinex.Desktop.Common.Services
{
    /// <summary>
    /// A telemetry session started by <see cref="ITelemetryService.StartSession"/> and handed back to <see cref="ITelemetryService.StopSession"/>.
    /// </summary>
    public interface ITelemetrySession
    {
    }
}
