// Stand-in for CoreAudioLib.AudioSessionManager2 (the IAudioSessionManager2 of an endpoint).
// No application plays through the stand-in: it has no sessions and never reports a new one.
namespace CoreAudioLib;

public class AudioSessionManager2 : IDisposable
{
    private AudioSessionNotification? _sessionNotification;

    private AudioSessionManager2()
    {
    }

    public event EventHandler<SessionCreatedEventArgs>? SessionCreated;

    public static AudioSessionManager2 FromDevice(MMDevice device) => new();

    public AudioSessionEnumerator GetSessionEnumerator() => new([]);

    /// <summary>Registers the client through which new sessions are reported as <see cref="SessionCreated"/>.</summary>
    public void RegisterSessionNotification(AudioSessionNotification sessionNotification)
    {
        _sessionNotification = sessionNotification;
    }

    public void Dispose()
    {
        _sessionNotification = null;
        SessionCreated = null;
        GC.SuppressFinalize(this);
    }
}
