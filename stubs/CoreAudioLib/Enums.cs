// Stand-in for CoreAudioLib (Windows Core Audio COM interop, not served by NuGet here).
// Devices are not rebuilt: these are the plain types the Elrinex code compiles against.
namespace CoreAudioLib.Enums;

[Flags]
public enum DeviceState
{
    Active = 1,
    Disabled = 2,
    NotPresent = 4,
    Unplugged = 8,
    All = 15
}

/// <summary>Direction of an audio endpoint (EDataFlow).</summary>
public enum DataFlow
{
    Render = 0,
    Capture = 1,
    All = 2
}

/// <summary>Role of a default audio endpoint (ERole).</summary>
public enum Role
{
    Console = 0,
    Multimedia = 1,
    Communications = 2
}

/// <summary>State of an audio session (AudioSessionState).</summary>
public enum AudioSessionState
{
    AudioSessionStateInactive = 0,
    AudioSessionStateActive = 1,
    AudioSessionStateExpired = 2
}

/// <summary>Why an audio session was disconnected (AudioSessionDisconnectReason).</summary>
public enum AudioSessionDisconnectReason
{
    DeviceRemoval = 0,
    ServerShutdown = 1,
    FormatChanged = 2,
    SessionLogoff = 3,
    SessionDisconnected = 4,
    ExclusiveModeOverride = 5
}

/// <summary>Kind of an audio device.</summary>
public enum DeviceType
{
    Microphone,
    Speaker
}
