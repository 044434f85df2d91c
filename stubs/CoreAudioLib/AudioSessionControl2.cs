// Stand-in for CoreAudioLib.AudioSessionControl2 (the IAudioSessionControl2 of an application's audio session).
// Only Core Audio creates sessions; StateChanged and SessionDisconnected stand for IAudioSessionEvents'
// OnStateChanged and OnSessionDisconnected, which Core Audio raises.
using CoreAudioLib.Enums;

namespace CoreAudioLib;

public class AudioSessionControl2
{
    internal AudioSessionControl2(int processId, bool isSystemSoundSession, string displayName,
        string sessionInstanceIdentifier, AudioSessionState state)
    {
        ProcessId = processId;
        IsSystemSoundSession = isSystemSoundSession;
        DisplayName = displayName;
        SessionInstanceIdentifier = sessionInstanceIdentifier;
        State = state;
    }

    public event EventHandler<AudioSessionState>? StateChanged;

    public event EventHandler<AudioSessionDisconnectReason>? SessionDisconnected;

    public int ProcessId { get; }

    public bool IsSystemSoundSession { get; }

    public string DisplayName { get; }

    /// <summary>Identifies this session instance uniquely.</summary>
    public string SessionInstanceIdentifier { get; }

    public AudioSessionState State { get; }
}
