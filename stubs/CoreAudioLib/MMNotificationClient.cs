// Stand-in for CoreAudioLib.MMNotificationClient (an IMMNotificationClient registered with the device enumerator).
// Core Audio raises these events when endpoints change; the stand-in has no endpoints, so they are never raised.
namespace CoreAudioLib;

public class MMNotificationClient : IDisposable
{
    public event EventHandler<DeviceStateChangedEventArgs>? DeviceStateChanged;

    public event EventHandler<DefaultDeviceChangedEventArgs>? DefaultDeviceChanged;

    public void Dispose()
    {
        // Unregistering drops every subscriber, as the real client does when it leaves the enumerator.
        DeviceStateChanged = null;
        DefaultDeviceChanged = null;
        GC.SuppressFinalize(this);
    }
}
