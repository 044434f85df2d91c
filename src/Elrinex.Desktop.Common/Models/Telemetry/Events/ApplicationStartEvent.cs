/*
 * A sealed positional record of nine strings, each exposed as an init-only property and compared
 * by value.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// AvailableMemory is a string, so its units and format are whatever the code building the record
/// puts in.
/// </summary>
public sealed record ApplicationStartEvent(
    string Username,
    string DeviceID,
    string UserDomainName,
    string OSVersion,
    string ProcessorBrand,
    string CPUModel,
    string AvailableMemory,
    string CultureIetfLanguageTag,
    string UICultureIetfLanguageTag
);
