/*
 * Carries one int AverageLatency; the record is not sealed, so derived records can extend it.
 */
namespace Elrinex.Desktop.Common.Messages;
public record LatencyCalculationMessage(int AverageLatency);
