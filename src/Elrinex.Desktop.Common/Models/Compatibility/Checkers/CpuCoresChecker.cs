/*
 * Decides whether the machine's physical core count meets the minimum of the CPU benchmark that
 * best fits the current CPU. PerformCheck validates its inputs and then calls
 * FindMatchingBenchmark. That method picks the best-matching manufacturer first, then that
 * manufacturer's benchmark whose classification best matches the CPU's full name. An exception
 * during matching becomes an Unknown state instead of propagating.
 */
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Models.Compatibility.Benchmarks;
using Elrinex.Desktop.Common.Models.Compatibility.Helper;
using Elrinex.Desktop.Common.Models.Compatibility.Reports;
using Serilog;
namespace Elrinex.Desktop.Common.Models.Compatibility.Checkers;

public class CpuCoresChecker : ICompatibilityChecker
{
    private readonly ILogger _logger;

    public CpuCoresChecker(ILogger logger)
    {
        _logger = logger;
    }

    public ICompatibilityReport PerformCheck(CompatibilityChecklist checklist, CompatibilityCpuInfo currentCpu, string currentValue = null)
    {
        // These checks sit outside the try, so a null argument reaches the caller as
        // CompatibilityTestFailedException rather than as an Unknown report.
        if (checklist == null || currentCpu == null)
        {
            _logger.Error("Error: Compatibility Check Failed. Compatibility Check List or Current CPU is null.");
            throw new CompatibilityTestFailedException("null");
        }

        var report = new CpuCoresReport
        {
            CurrentValue = currentCpu.PhysicalCores.ToString(),
            LastCheckTimeUtc = DateTime.UtcNow
        };
        try
        {
            var matchingBenchmark = FindMatchingBenchmark(checklist, currentCpu, _logger);
            // Compatible needs both a match and enough cores: a minimum of 4 with 6 physical cores
            // passes, while 2 cores or no matching benchmark leave the report's default state.
            if (matchingBenchmark != null && matchingBenchmark.Compatible.MinimumPhysicalCores <= currentCpu.PhysicalCores)
            {
                report.CompatibilityState = CompatibilityState.Compatible;
            }
        }
        catch (Exception e)
        {
            _logger.Error($"Exception in checking compatibility for {nameof(CpuCoresChecker)}. Message: {e.Message}. Stacktrack: {e.StackTrace}");
            report.CompatibilityState = CompatibilityState.Unknown;
        }

        return report;
    }

    /// <summary>
    /// The benchmark of the CPU's manufacturer whose classification best matches the CPU's name, or null.
    /// </summary>
    internal static CpuBenchmark? FindMatchingBenchmark(CompatibilityChecklist checklist, CompatibilityCpuInfo currentCpu, ILogger logger)
    {
        // Distinct compares case-sensitively, but the filter below ignores case, so benchmarks
        // whose manufacturer differs only in letter case are still grouped under the chosen one.
        var manufacturers = checklist.CpuBenchmarks?.Select(b => b.Compatible.Manufacturer).Distinct().ToList();
        if (manufacturers == null)
        {
            return null;
        }

        var matchingManufacturers = StringMatcher.GetOrderedMatches(currentCpu.Manufacturer, manufacturers);
        if (!matchingManufacturers.Any())
        {
            logger.Information("No compatible manufacturer found for the current CPU name.");
            return null;
        }

        var bestManufacturer = matchingManufacturers.First().Original;

        // Benchmarks are ranked by their top classification score against the full CPU name, and
        // the highest wins; OrderByDescending is stable, so ties go to the earlier benchmark.
        return checklist.CpuBenchmarks?
            .Select(b => new
            {
                Benchmark = b,
                ClassificationMatches = StringMatcher.GetOrderedMatches(currentCpu.FullName, b.Compatible.CpuClassifications)
            })
            .Where(b =>
                string.Equals(b.Benchmark.Compatible.Manufacturer, bestManufacturer, StringComparison.OrdinalIgnoreCase) &&
                b.ClassificationMatches.Any()
            )
            .OrderByDescending(b => b.ClassificationMatches.First().Score)
            .FirstOrDefault()?.Benchmark;
    }
}
