/*
 * Immutable telemetry payload of device, user domain, OS, processor and memory details, all stored
 * as strings.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.ServiceEvents;

public sealed record ServiceStartEvent(
    string DeviceID,
    string UserDomainName,
    string OSVersion,
    string ProcessorBrand,
    string CPUModel,
    string AvailableMemory
);
