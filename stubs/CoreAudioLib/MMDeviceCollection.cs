// Stand-in for CoreAudioLib.MMDeviceCollection (an IMMDeviceCollection of endpoints).
using System.Collections;

namespace CoreAudioLib;

public class MMDeviceCollection : IEnumerable<MMDevice>, IDisposable
{
    private readonly IReadOnlyList<MMDevice> _devices;

    internal MMDeviceCollection(IReadOnlyList<MMDevice> devices)
    {
        _devices = devices;
    }

    public IEnumerator<MMDevice> GetEnumerator() => _devices.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
