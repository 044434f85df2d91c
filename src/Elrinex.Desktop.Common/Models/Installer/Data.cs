/*
 * Body of the telemetry envelope: a base type string and a BaseData object created by default.
 */
namespace Elrinex.Desktop.Common.Models.Installer;

public class Data
{
    public string BaseType { get; set; } = string.Empty;
    public BaseData BaseData { get; set; } = new BaseData();
}
