// Stand-in for CoreAudioLib.AudioSessionManager2 (the IAudioSessionManager2 of an endpoint).
// No application plays through the stand-in: it has no sessions and never reports a new one.
namespace CoreAudioLib;

public class AudioSessionManager2 : IDisposable
{
    private AudioSessionManager2()
    {
    }

    public event EventHandler<SessionCreatedEventArgs>? SessionCreated;

    public static AudioSessionManager2 FromDevice(MMDevice device) => new();

    /// <summary>
    /// This stub always returns an empty list, while Core Audio lists the endpoint's sessions.
    /// </summary>
    public AudioSessionEnumerator GetSessionEnumerator() => new([]);

    /// <summary>Core Audio reports new sessions through the client as <see cref="SessionCreated"/>; the stand-in has none to report.</summary>
    public void RegisterSessionNotification(AudioSessionNotification sessionNotification)
    {
    }

    public void UnregisterSessionNotification(AudioSessionNotification sessionNotification)
    {
    }

    public void Dispose()
    {
        SessionCreated = null;
        GC.SuppressFinalize(this);
    }
}
