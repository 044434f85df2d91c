/*
 * One CPU rule, with its maker, classification strings, minimum cores, minimum clock in MHz, a
 * supported make-and-model flag and a generation number, built in code or by System.Text.Json.
 */
using System.Collections.Generic;
using System.Management;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Compatibility;

public class CompatibleCpu
{
    /// <summary>
    /// Starts CpuClassifications as an empty list so a hand-built instance never holds null there.
    /// </summary>
    public CompatibleCpu()
    {
        CpuClassifications = new List<string>();
    }

    /// <summary>
    /// System.Text.Json binds each parameter to the property of the same name, ignoring case; this
    /// path stores the list as given, without the empty-list fallback.
    /// </summary>
    [JsonConstructor]
    public CompatibleCpu(string manufacturer, IList<string> cpuClassifications, int minimumPhysicalCores, int minCpuClockSpeedInMHz, bool supportedMakeAndModel, int cpuGeneration)
    {
        Manufacturer = manufacturer;
        CpuClassifications = cpuClassifications;
        MinimumPhysicalCores = minimumPhysicalCores;
        MinCpuClockSpeedInMHz = minCpuClockSpeedInMHz;
        SupportedMakeAndModel = supportedMakeAndModel;
        CpuGeneration = cpuGeneration;
    }

    public string Manufacturer { get; set; } = string.Empty;

    public IList<string> CpuClassifications { get; set; }

    public bool SupportedMakeAndModel { get; set; }

    public int MinimumPhysicalCores { get; set; }

    public int MinCpuClockSpeedInMHz { get; set; }

    public int CpuGeneration { get; set; }
}
