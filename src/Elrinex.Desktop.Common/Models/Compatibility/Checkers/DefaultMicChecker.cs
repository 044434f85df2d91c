/*
 * Asks the audio discovery service whether the Elrinex virtual microphone is the default input
 * device, and reports a fixed label when it is.
 */
using System;
using CoreAudioLib.Enums;
using Elrinex.Desktop.Common.Models.Compatibility.Reports;
using Elrinex.Desktop.Common.Services;
using Serilog;
namespace Elrinex.Desktop.Common.Models.Compatibility.Checkers;

public class DefaultMicChecker : ICompatibilityChecker
{
    private readonly IAudioDiscoveryService _audioDiscoveryService;
    private readonly ILogger _logger;

    public DefaultMicChecker(IAudioDiscoveryService audioDiscoveryService, ILogger logger)
    {
        _audioDiscoveryService = audioDiscoveryService;
        _logger = logger;
    }

    public ICompatibilityReport PerformCheck(CompatibilityChecklist checklist, CompatibilityCpuInfo currentCpu, string currentValue = null)
    {
        // CurrentValue is set only inside the try, so a failure leaves it unset alongside the
        // Unknown state.
        var report = new DefaultMicReport { LastCheckTimeUtc = DateTime.UtcNow };

        try
        {
            _audioDiscoveryService.IsElrinexMicrophoneDefaultInputDevice(out _, out var isDefaultMic);

            if (isDefaultMic)
            {
                report.CompatibilityState = CompatibilityState.Compatible;
                report.CurrentValue = "Elrinex Virtual Audio";
            }
            else
            {
                // Otherwise the state keeps the report's default, and the value names the current
                // default multimedia-role input device, or is empty when there is none.
                report.CurrentValue = _audioDiscoveryService.GetDefaultInputDevice(Role.Multimedia)?.DisplayName ?? string.Empty;
            }
        }
        catch (Exception e)
        {
            _logger.Error($"Exception in checking compatibility for {nameof(DefaultMicChecker)}. Message: {e.Message}. Stacktrack: {e.StackTrace}");
            report.CompatibilityState = CompatibilityState.Unknown;
        }

        return report;
    }
}
