// Stand-in for CoreAudioLib.AudioSessionEnumerator (an IAudioSessionEnumerator of an endpoint's sessions).
using System.Collections;

namespace CoreAudioLib;

public class AudioSessionEnumerator : IEnumerable<AudioSessionControl2>, IDisposable
{
    private readonly IReadOnlyList<AudioSessionControl2> _sessions;

    /// <summary>
    /// Serves a fixed list rather than querying Core Audio's sessions.
    /// </summary>
    internal AudioSessionEnumerator(IReadOnlyList<AudioSessionControl2> sessions)
    {
        _sessions = sessions;
    }

    public IEnumerator<AudioSessionControl2> GetEnumerator() => _sessions.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
