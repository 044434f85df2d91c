/*
 * Shared entry point of each checker; ClockSpeedChecker ignores currentValue.
 */
namespace Elrinex.Desktop.Common.Models.Compatibility;

public interface ICompatibilityChecker
{
    ICompatibilityReport PerformCheck(CompatibilityChecklist checklist, CompatibilityCpuInfo currentCpu, string? currentValue = null);
}
