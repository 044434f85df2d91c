namespace Elrinex.Desktop.Common.Models.Telemetry;

/// <summary>
/// Application Insights telemetry item a payload is sent as.
/// </summary>
public enum TelemetryType
{
    /// <summary>
    /// Event is the zero value, so payloads default to being sent as events.
    /// </summary>
    Event,
    Exception,
    Trace,
    Dependency,
    Operation
}
