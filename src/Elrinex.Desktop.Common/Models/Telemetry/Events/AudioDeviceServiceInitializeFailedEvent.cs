/*
 * An empty record left unsealed, so other records can derive from it and add data.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

public record AudioDeviceServiceInitializeFailedEvent;
