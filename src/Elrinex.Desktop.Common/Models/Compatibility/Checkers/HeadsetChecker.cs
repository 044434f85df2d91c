/*
 * Classifies the selected input device by case-insensitive substring matches of its display name
 * against the checklist's critically incompatible and compatible headset lists. A missing device
 * or an empty display name is reported as no headset and critically incompatible.
 */
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Models.Compatibility.Reports;
using Elrinex.Desktop.Common.Services;
using Serilog;
namespace Elrinex.Desktop.Common.Models.Compatibility.Checkers;

public class HeadsetChecker : ICompatibilityChecker
{
    private readonly IAudioDeviceService _audioDeviceService;
    private readonly ILogger _logger;

    public HeadsetChecker(IAudioDeviceService audioDeviceService, ILogger logger)
    {
        _audioDeviceService = audioDeviceService;
        _logger = logger;
    }

    public ICompatibilityReport PerformCheck(CompatibilityChecklist checklist, CompatibilityCpuInfo currentCpu, string currentValue = null)
    {
        if (checklist == null)
        {
            _logger.Error("Error: Compatibility Check Failed. Compatibility Check List is null.");
            throw new CompatibilityTestFailedException("null");
        }

        // The category starts as UnknownHeadset and changes only when no usable device is found.
        var report = new HeadsetReport
        {
            CompatibilityCategory = CompatibilityCategory.UnknownHeadset,
            LastCheckTimeUtc = DateTime.UtcNow
        };

        try
        {
            var device = _audioDeviceService.SelectedInputDevice;
            if (device != null && !string.IsNullOrEmpty(device?.DisplayName))
            {
                // The reported value is the device's Name, while the matching below uses
                // DisplayName.
                report.CurrentValue = device.Name ?? string.Empty;

                // The "== true" test treats a null HeadsetBenchmark as no match; a benchmark whose
                // list is null makes Any throw, which ends as Unknown.
                if (checklist?.HeadsetBenchmark?.CriticallyIncompatibleHeadsets.Any(d => device.DisplayName.Contains(d, StringComparison.OrdinalIgnoreCase)) == true)
                {
                    report.CompatibilityState = CompatibilityState.CriticalIncompatible;
                }

                // This runs after the critical list, so a name matching both lists ends
                // Compatible; a name matching neither leaves the default state.
                if (checklist?.HeadsetBenchmark?.CompatibleHeadsets.Any(h => device.DisplayName.Contains(h, StringComparison.OrdinalIgnoreCase)) == true)
                {
                    report.CompatibilityState = CompatibilityState.Compatible;
                }
            }
            else
            {
                report.CompatibilityCategory = CompatibilityCategory.NoHeadset;
                report.CompatibilityState = CompatibilityState.CriticalIncompatible;
            }
        }
        catch (Exception e)
        {
            _logger.Error($"Exception in checking compatibility for {nameof(HeadsetChecker)}. Message: {e.Message}. Stacktrack: {e.StackTrace}");
            report.CompatibilityState = CompatibilityState.Unknown;
        }

        return report;
    }
}
