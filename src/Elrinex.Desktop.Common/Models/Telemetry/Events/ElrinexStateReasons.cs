namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Why outgoing Elrinex processing was disabled.
/// </summary>
public enum DisabledReason
{
    /// <summary>
    /// NotExist is the zero value in all four reason enums, so an unset reason reads as NotExist.
    /// </summary>
    NotExist,
    UiToggleOff,
    ByPersistedStateOnLogin,
    DisabledByAdmin,
    /// <summary>
    /// The missing-device reason exists only for disabling; the incoming counterpart names the
    /// output device.
    /// </summary>
    InputDeviceNotFound
}

/// <summary>
/// Why incoming Elrinex processing was disabled.
/// </summary>
public enum DisabledIncomingReason
{
    NotExist,
    UiToggleOff,
    ByPersistedStateOnLogin,
    DisabledByAdmin,
    OutputDeviceNotFound
}

/// <summary>
/// Why outgoing Elrinex processing was enabled.
/// </summary>
public enum EnabledReason
{
    NotExist,
    UiToggleOn,
    ByPersistedStateOnLogin
}

/// <summary>
/// Why incoming Elrinex processing was enabled.
/// </summary>
public enum EnabledIncomingReason
{
    NotExist,
    UiToggleOn,
    ByPersistedStateOnLogin
}
