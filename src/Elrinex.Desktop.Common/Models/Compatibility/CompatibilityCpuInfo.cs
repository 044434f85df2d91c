/*
 * A detected CPU's name, maker, physical core count and clock speed, all set through the
 * constructor.
 */
namespace Elrinex.Desktop.Common.Models.Compatibility;

public class CompatibilityCpuInfo
{
    public CompatibilityCpuInfo(string fullName, string manufacturer, uint physicalCores, uint clockSpeed)
    {
        FullName = fullName;
        Manufacturer = manufacturer;
        PhysicalCores = physicalCores;
        // ClockSpeed is a float, so the uint converts implicitly; values up to 16,777,216 convert
        // exactly.
        ClockSpeed = clockSpeed;
    }

    public string FullName { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public uint PhysicalCores { get; set; }
    public float ClockSpeed { get; set; }
}
