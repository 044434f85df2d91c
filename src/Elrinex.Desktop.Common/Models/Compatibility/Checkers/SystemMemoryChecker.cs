/*
 * Rates installed memory against the checklist's memory benchmark and returns a
 * SystemMemoryReport. It takes the machine info service's total, divides it by 1024 twice and
 * rounds up, then compares the result with the critical threshold and after that the incompatible
 * one. A null checklist is logged and thrown, while any failure inside the check is logged and
 * reported as Unknown.
 */
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Models.Compatibility.Benchmarks;
using Elrinex.Desktop.Common.Models.Compatibility.Reports;
using Elrinex.Desktop.Common.Services;
using Serilog;
using System;

namespace Elrinex.Desktop.Common.Models.Compatibility.Checkers
{
    public class SystemMemoryChecker : ICompatibilityChecker
    {
        private readonly IMachineInfoService _machineInfoService;
        private readonly ILogger _logger;

        public SystemMemoryChecker(IMachineInfoService machineInfoService, ILogger logger)
        {
            _machineInfoService = machineInfoService;
            _logger = logger;
        }

        public ICompatibilityReport PerformCheck(CompatibilityChecklist checklist, CompatibilityCpuInfo currentCpu,
            string? currentValue = null)
        {
            if (checklist == null)
            {
                _logger.Error($"Error: Compatibility Check Failed. Compatibility Check List is null.");
                // This throw comes before the try block, so a null checklist reaches the caller
                // instead of becoming Unknown.
                throw new CompatibilityTestFailedException("null");
            }

            // The timestamp is set before the check runs, so a failed check still carries it.
            var systemMemoryReport = new SystemMemoryReport()
            {
                LastCheckTimeUtc = DateTime.UtcNow,
            };

            try
            {
                // Example: 8,300,000 / 1024 / 1024 ≈ 7.92, which rounds up to 8.
                var systemMemory = (int)Math.Ceiling((Convert.ToDouble(_machineInfoService.GetTotalMemory()) / 1024 /
                                                      1024));

                systemMemoryReport.CurrentValue = systemMemory.ToString();

                // Critical is tested first so the stricter rating wins. With critical 4,
                // incompatible 8 and memory 6 the result is Incompatible, and memory equal to a
                // threshold passes. A null benchmark makes both comparisons false, which leaves
                // the report's initial state.
                if (checklist?.SystemMemoryBenchmark?.CriticalIncompatibleThresholdInGb > systemMemory)
                {
                    systemMemoryReport.CompatibilityState = CompatibilityState.CriticalIncompatible;
                }
                else if (checklist?.SystemMemoryBenchmark?.IncompatibleThresholdInGb > systemMemory)
                {
                    systemMemoryReport.CompatibilityState = CompatibilityState.Incompatible;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception in checking compatibility for {nameof(SystemMemoryChecker)}. " +
                              $"Message: {ex.Message}. Stacktrack: {ex.StackTrace}");
                // The error is logged but not rethrown, so callers always get a report from this
                // point on.
                systemMemoryReport.CompatibilityState = CompatibilityState.Unknown;
            }

            return systemMemoryReport;
        }
    }
}
