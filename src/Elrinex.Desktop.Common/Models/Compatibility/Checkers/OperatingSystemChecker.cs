/*
 * Compares the running operating system with the checklist's minimum platform and version, and
 * marks the report Compatible when the minimum is met.
 */
using System;
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Models.Compatibility.Reports;
using Elrinex.Desktop.Common.Services;
using Serilog;
namespace Elrinex.Desktop.Common.Models.Compatibility.Checkers;

public class OperatingSystemChecker : ICompatibilityChecker
{
    private readonly IMachineInfoService _machineInfoService;
    private readonly ILogger _logger;

    public OperatingSystemChecker(IMachineInfoService machineInfoService, ILogger logger)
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

        // The displayed value comes from the machine info service, but the comparison below uses
        // the runtime's own OS version, not this string.
        var report = new OperatingSystemReport
        {
            CurrentValue = _machineInfoService.OsVersion,
            LastCheckTimeUtc = DateTime.UtcNow
        };
        try
        {
            var benchmark = checklist.OperatingSystemBenchmark;
            // IsOSPlatformVersionAtLeast also requires the platform name to match the current OS.
            // A Windows 10.0.19041 minimum passes on 10.0.22631 but not on 10.0.18363, and a null
            // benchmark leaves the default state.
            if (benchmark != null && OperatingSystem.IsOSPlatformVersionAtLeast(benchmark.Platform, benchmark.MajorVersion, benchmark.MinorVersion, benchmark.BuildVersion))
            {
                report.CompatibilityState = CompatibilityState.Compatible;
            }
        }
        catch (Exception e)
        {
            _logger.Error($"Exception in checking compatibility for {nameof(OperatingSystemChecker)}. Message: {e.Message}. Stacktrack: {e.StackTrace}");
            report.CompatibilityState = CompatibilityState.Unknown;
        }

        return report;
    }
}
