/*
 * Marks an Intel CPU Incompatible when the generation read from its name is below that of its
 * best-matching benchmark. Every other CPU is reported Compatible, as is an Intel CPU that cannot
 * be matched or whose generation cannot be read. The benchmark is chosen as in
 * CpuCoresChecker.FindMatchingBenchmark. IsIntelCpuGenIncompatible stores the parsed generation in
 * the static _cpuGen, which PerformCheck reads afterwards for the report value, so that order
 * matters.
 */
using System.Text.RegularExpressions;
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Models.Compatibility.Helper;
using Elrinex.Desktop.Common.Models.Compatibility.Reports;
using Serilog;

namespace Elrinex.Desktop.Common.Models.Compatibility.Checkers;

public class CpuGenerationChecker : ICompatibilityChecker
{
    /// <summary>
    /// Static, so one value is shared by every instance and holds the result of the latest
    /// extraction.
    /// </summary>
    private static int? _cpuGen;
    private readonly ILogger _logger;

    private readonly string _intelCpu = "intel";

    public CpuGenerationChecker(ILogger logger)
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

        // The report starts Compatible, so a missing manufacturer list, an unmatched manufacturer
        // or an unmatched benchmark all leave it Compatible.
        var report = new CpuGenerationReport
        {
            CurrentValue = currentCpu.FullName,
            CompatibilityState = CompatibilityState.Compatible,
            LastCheckTimeUtc = DateTime.UtcNow,
        };

        try
        {
            // A case-insensitive substring test, so any manufacturer string containing "intel"
            // takes this path.
            if (currentCpu.Manufacturer.Contains(_intelCpu, StringComparison.OrdinalIgnoreCase))
            {
                var manufacturers = checklist.CpuBenchmarks?.Select(b => b.Compatible.Manufacturer).Distinct().ToList();
                if (manufacturers != null)
                {
                    var matchingManufacturers = StringMatcher.GetOrderedMatches(currentCpu.Manufacturer, manufacturers);

                    if (matchingManufacturers.Any())
                    {
                        var bestManufacturer = matchingManufacturers.First().Original;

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


                        if (matchingBenchmark != null)
                        {
                            var cpuGenBenchmark = matchingBenchmark.Benchmark.Compatible.CpuGeneration;
                            var isIncompatibleIntel = IsIntelCpuGenIncompatible(report.CurrentValue, cpuGenBenchmark);

                            if (isIncompatibleIntel)
                            {
                                // Replaces the full CPU name with the parsed generation, e.g. "8
                                // Gen".
                                report.CurrentValue = _cpuGen + " Gen";
                                report.CompatibilityState = CompatibilityState.Incompatible;
                            }
                            else
                            {
                                report.CompatibilityState = CompatibilityState.Compatible;
                            }
                        }
                    }
                    else
                    {
                        _logger.Information("No compatible manufacturer found for the current CPU name.");
                    }
                }
            }
            else
            {
                report.CompatibilityState = CompatibilityState.Compatible;
            }
        }
        catch (Exception e)
        {
            _logger.Error($"Exception in checking compatibility for {nameof(CpuGenerationChecker)}. Message: {e.Message}. Stacktrack: {e.StackTrace}");
            report.CompatibilityState = CompatibilityState.Unknown;
        }

        return report;
    }

    /// <summary>
    /// A generation of 0 means it could not be read and never counts as incompatible; generation 8
    /// against a benchmark of 10 is incompatible, while 12 against 10 is not.
    /// </summary>
    private static bool IsIntelCpuGenIncompatible(string cpuName, int cpuGenBenchmark)
    {
        _cpuGen = ExtractIntelCpuGeneration(cpuName);
        return _cpuGen > 0 && _cpuGen < cpuGenBenchmark;
    }

    private static int ExtractIntelCpuGeneration(string cpuName)
    {
        // A name starting with two digits is taken directly as the generation; a name shorter than
        // two characters makes Substring throw, which PerformCheck turns into Unknown.
        if (int.TryParse(cpuName.Substring(0, 2), out var gen))
        {
            return gen;
        }
        var pattern = @"Intel.*?Core.*?i\d-(\d{4,5})[A-Z]*";
        var match = Regex.Match(cpuName, pattern);

        if (match.Success && match.Groups.Count > 1)
        {
            var modelNumber = match.Groups[1].Value;

            // With four digits, the distance from the first dash to the next space chooses a one-
            // or two-digit generation: in "Intel(R) Core(TM) i7-1065G7 CPU" they are 7 apart,
            // giving 10, while "i7-8700K CPU" gives 6 and so 8.
            if (modelNumber.Length == 4)
            {
                var dashIndex = cpuName.IndexOf("-");
                var spaceIndex = cpuName.IndexOf(' ', dashIndex);
                if (spaceIndex - dashIndex == 7)
                {
                    return int.Parse(modelNumber.Substring(0, 2));
                }

                return int.Parse(modelNumber[0].ToString());
            }

            // Five digits yield their first two as the generation, e.g. "12900" gives 12.
            if (modelNumber.Length == 5)
            {
                return int.Parse(modelNumber.Substring(0, 2));
            }
        }

        return 0;
    }
}
