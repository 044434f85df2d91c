namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Telemetry payload emitted when ModelService.ResetModels is requested.
/// </summary>
public sealed record ResetModelsEvent;
