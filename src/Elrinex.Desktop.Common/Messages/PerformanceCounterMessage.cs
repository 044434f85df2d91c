/*
 * Record bundling a SystemPerformanceInfo with integer system CPU, process CPU and system memory
 * usage figures.
 */
using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Messages
{
	public record PerformanceCounterMessage(SystemPerformanceInfo PerformanceInfo, int CpuSystemUsage, int CpuProcessUsage, int SystemMemoryUsage);
}
