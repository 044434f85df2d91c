// Stand-in for CoreAudioLib.MMDevice (an IMMDevice audio endpoint).
// Only Core Audio creates endpoints; the stand-in has none, so nothing outside this assembly builds one.
using CoreAudioLib.Enums;
using CoreAudioLib.Win32;

namespace CoreAudioLib;

public class MMDevice : IDisposable
{
    private readonly IReadOnlyDictionary<PropertyKey, object> _properties;

    internal MMDevice(string deviceId, string friendlyName, string? deviceDescription, DeviceState deviceState,
        IReadOnlyDictionary<PropertyKey, object> properties)
    {
        DeviceId = deviceId;
        FriendlyName = friendlyName;
        DeviceDescription = deviceDescription;
        DeviceState = deviceState;
        _properties = properties;
    }

    public string DeviceId { get; }

    public string FriendlyName { get; }

    public string? DeviceDescription { get; }

    public DeviceState DeviceState { get; }

    public PropertyStore OpenPropertyStore(StorageAccess access) => new(_properties);

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
