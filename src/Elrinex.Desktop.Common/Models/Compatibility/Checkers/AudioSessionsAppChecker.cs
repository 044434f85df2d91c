/*
 * Rates the process name of an app that holds an audio session against the checklist's application
 * benchmark, matching by case-insensitive substring. PerformCheck throws on a null checklist. When
 * no name is given, it returns a report left at None. Otherwise the report is Compatible if any
 * compatible dialer name occurs in the value, else Incompatible if any non-critically incompatible
 * name does, else Unknown. An exception during matching also yields Unknown.
 */
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Models.Compatibility.Reports;
using Serilog;
namespace Elrinex.Desktop.Common.Models.Compatibility.Checkers;

/// <summary>
/// Checks an app that opened an audio session on the Elrinex microphone (its process name is the current value)
/// against the checklist's dialers. Without an app there is nothing to check (state None).
/// </summary>
public class AudioSessionsAppChecker : ICompatibilityChecker
{
    private readonly ILogger _logger;

    public AudioSessionsAppChecker(ILogger logger)
    {
        _logger = logger;
    }

    public ICompatibilityReport PerformCheck(CompatibilityChecklist checklist, CompatibilityCpuInfo currentCpu, string currentValue = null)
    {
        if (checklist == null)
        {
            _logger.Error("Error: Compatibility Check Failed. Compatibility Check List is null.");
            throw new CompatibilityTestFailedException("null");
        }

        var report = new AudioSessionAppReport
        {
            CurrentValue = currentValue ?? string.Empty,
            LastCheckTimeUtc = DateTime.UtcNow
        };

        if (string.IsNullOrEmpty(currentValue))
        {
            return report;
        }

        try
        {
            var benchmark = checklist.ApplicationBenchmarks;
            // The compatible list is tested first, so a name holding entries from both lists
            // counts as Compatible. For example, the value "dialer-pro.exe" matches the entry
            // "Dialer". A null benchmark makes both tests false, which leads to Unknown.
            if (benchmark?.CompatibleDailers.Any(a => currentValue.Contains(a, StringComparison.OrdinalIgnoreCase)) == true)
            {
                report.CompatibilityState = CompatibilityState.Compatible;
            }
            else if (benchmark?.NonCriticallyIncompatibleDialers.Any(a => currentValue.Contains(a, StringComparison.OrdinalIgnoreCase)) == true)
            {
                report.CompatibilityState = CompatibilityState.Incompatible;
            }
            else
            {
                report.CompatibilityState = CompatibilityState.Unknown;
            }
        }
        catch (Exception e)
        {
            _logger.Error($"Exception in checking compatibility for {nameof(AudioSessionsAppChecker)}. Message: {e.Message}. Stacktrack: {e.StackTrace}");
            report.CompatibilityState = CompatibilityState.Unknown;
        }

        return report;
    }
}
