namespace Elrinex.Desktop.Common.Services.Impl;

/// <summary>
/// Battery charge flags of <c>SYSTEM_POWER_STATUS.BatteryFlag</c>.
/// </summary>
[Flags]
public enum BatteryFlag : byte
{
    High = 1,
    Low = 2,
    Critical = 4,
    /// <summary>
    /// All bits are set, so HasFlag matches every flag; test for Unknown with equality first.
    /// </summary>
    Unknown = 255
}
