/*
 * Compares the CPU's clock speed with the minimum of the benchmark that
 * CpuCoresChecker.FindMatchingBenchmark picks. PerformCheck throws on a null checklist or CPU. The
 * report starts Incompatible and becomes Compatible only when a benchmark matches and its minimum
 * is met. An exception during the lookup or comparison yields Unknown.
 */
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Models.Compatibility.Reports;
using Serilog;
namespace Elrinex.Desktop.Common.Models.Compatibility.Checkers;

public class ClockSpeedChecker : ICompatibilityChecker
{
    private readonly ILogger _logger;

    public ClockSpeedChecker(ILogger logger)
    {
        _logger = logger;
    }

    public ICompatibilityReport PerformCheck(CompatibilityChecklist checklist, CompatibilityCpuInfo currentCpu, string currentValue = null)
    {
        if (checklist == null || currentCpu == null)
        {
            _logger.Error("Error: Compatibility Check Failed. Compatibility Check List or Current CPU is null.");
            throw new CompatibilityTestFailedException("null");
        }

        var report = new CpuClockSpeedReport
        {
            CurrentValue = currentCpu.ClockSpeed.ToString(),
            LastCheckTimeUtc = DateTime.UtcNow
        };
        try
        {
            // the benchmark is matched as for the CPU's cores
            var matchingBenchmark = CpuCoresChecker.FindMatchingBenchmark(checklist, currentCpu, _logger);
            // Equal speeds pass: with a 2000 MHz minimum, a CPU at 2000 is Compatible and one at
            // 1999 stays Incompatible. If no benchmark matches, the report also stays
            // Incompatible.
            if (matchingBenchmark != null && matchingBenchmark.Compatible.MinCpuClockSpeedInMHz <= currentCpu.ClockSpeed)
            {
                report.CompatibilityState = CompatibilityState.Compatible;
            }
        }
        catch (Exception e)
        {
            _logger.Error($"Exception in checking compatibility for {nameof(ClockSpeedChecker)}. Message: {e.Message}. Stacktrack: {e.StackTrace}");
            report.CompatibilityState = CompatibilityState.Unknown;
        }

        return report;
    }
}
