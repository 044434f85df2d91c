/*
 * Reports whether the current CPU's make and model is supported, judged by the benchmark that best
 * matches it. Matching runs by manufacturer first, then by classification, as in
 * CpuCoresChecker.FindMatchingBenchmark. A null checklist or CPU throws, and exceptions during
 * matching yield Unknown.
 */
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Models.Compatibility.Helper;
using Elrinex.Desktop.Common.Models.Compatibility.Reports;
using Serilog;
namespace Elrinex.Desktop.Common.Models.Compatibility.Checkers;

public class CpuManufacturerAndModelChecker : ICompatibilityChecker
{
    private readonly ILogger _logger;

    public CpuManufacturerAndModelChecker(ILogger logger)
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

        // No state is set here, so the report keeps its type's default unless a branch below
        // changes it.
        var report = new CpuManufacturerAndModelReport
        {
            CurrentValue = currentCpu.FullName,
            LastCheckTimeUtc = DateTime.UtcNow
        };

        try
        {
            // Distinct here is case-sensitive, while the manufacturer filter below ignores case.
            var manufacturers = checklist.CpuBenchmarks?.Select(b => b.Compatible.Manufacturer).Distinct().ToList();
            if (manufacturers != null)
            {
                var matchingManufacturers = StringMatcher.GetOrderedMatches(currentCpu.Manufacturer, manufacturers);

                if (matchingManufacturers.Any())
                {
                    var bestManufacturer = matchingManufacturers.First().Original;

                    // The chosen manufacturer's benchmarks are ranked by their top classification
                    // score against the full CPU name; the stable sort keeps the earlier benchmark
                    // on ties.
                    var matchingBenchmark = checklist.CpuBenchmarks?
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
                        .FirstOrDefault();

                    // Only a matched benchmark flagged SupportedMakeAndModel yields Compatible; a
                    // missing classification match or an unsupported benchmark leaves the default.
                    if (matchingBenchmark != null && matchingBenchmark.Benchmark.Compatible.SupportedMakeAndModel)
                    {
                        report.CompatibilityState = CompatibilityState.Compatible;
                    }
                }
                else
                {
                    // An unmatched manufacturer is the one case set to Incompatible explicitly,
                    // whereas a null benchmark list leaves the default.
                    _logger.Information("No compatible manufacturer found for the current CPU name.");
                    report.CompatibilityState = CompatibilityState.Incompatible;
                }
            }
        }
        catch (Exception e)
        {
            _logger.Error($"Exception in checking compatibility for {nameof(CpuManufacturerAndModelChecker)}. Message: {e.Message}. Stacktrack: {e.StackTrace}");
            report.CompatibilityState = CompatibilityState.Unknown;
        }

        return report;
    }
}
