namespace Elrinex.Desktop.Common.Models.Compatibility;

/// <summary>
/// Result of a compatibility check. None: nothing was checked; Unknown: the check could not decide.
/// </summary>
public enum CompatibilityState
{
    /// <summary>
    /// None is 0, the value of an unset field of this type.
    /// </summary>
    None,
    Unknown,
    Compatible,
    Incompatible,
    CriticalIncompatible
}
