/*
 * Compatibility check that reports which unsupported audio-processing app names appear in any
 * value of any audio driver entry from the machine-info service. A name matches as a
 * case-insensitive substring, and blank names are skipped. Matches are joined with commas into the
 * report's current value. Any match makes the report Incompatible and none makes it Compatible. A
 * null checklist throws, while an exception during the check is logged and yields Unknown.
 */
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Models.Compatibility.Reports;
using Elrinex.Desktop.Common.Services;
using Serilog;
namespace Elrinex.Desktop.Common.Models.Compatibility.Checkers;

/// <summary>
/// Looks for the checklist's unsupported audio-processing apps among the machine's audio drivers
/// (such apps install their own audio driver or virtual device).
/// </summary>
public class AudioProcessingAppChecker : ICompatibilityChecker
{
    private readonly IMachineInfoService _machineInfoService;
    private readonly ILogger _logger;

    public AudioProcessingAppChecker(IMachineInfoService machineInfoService, ILogger logger)
    {
        _machineInfoService = machineInfoService;
        _logger = logger;
    }

    public ICompatibilityReport PerformCheck(CompatibilityChecklist checklist, CompatibilityCpuInfo currentCpu, string currentValue = null)
    {
        if (checklist == null)
        {
            _logger.Error("Error: Compatibility Check Failed. Compatibility Check List is null.");
            throw new CompatibilityTestFailedException("null");
        }

        var report = new AudioProcessingAppReport { LastCheckTimeUtc = DateTime.UtcNow };

        try
        {
            // Materialized once, so the drivers are queried a single time rather than once per app
            // name.
            var drivers = _machineInfoService.QueryAudioDrivers().ToList();
            // A null list counts as empty, giving Compatible with an empty current value; for
            // example, app name "Foo" matches a driver value "Foo Virtual Audio".
            var foundApps = (checklist.UnsupportedAudioProcessingApps ?? [])
                .Where(app => !string.IsNullOrWhiteSpace(app) &&
                              drivers.Any(d => d.Values.Any(v => v.Contains(app, StringComparison.OrdinalIgnoreCase))))
                .ToList();

            report.CurrentValue = string.Join(", ", foundApps);
            report.CompatibilityState = foundApps.Any() ? CompatibilityState.Incompatible : CompatibilityState.Compatible;
        }
        catch (Exception e)
        {
            _logger.Error($"Exception in checking compatibility for {nameof(AudioProcessingAppChecker)}. Message: {e.Message}. Stacktrack: {e.StackTrace}");
            // CurrentValue is not set on this path, only the Unknown state.
            report.CompatibilityState = CompatibilityState.Unknown;
        }

        return report;
    }
}
