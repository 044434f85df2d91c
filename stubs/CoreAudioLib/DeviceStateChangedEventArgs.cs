// Stand-in for CoreAudioLib.DeviceStateChangedEventArgs (IMMNotificationClient::OnDeviceStateChanged).
using CoreAudioLib.Enums;

namespace CoreAudioLib;

public class DeviceStateChangedEventArgs : EventArgs
{
    internal DeviceStateChangedEventArgs(string deviceId, DeviceState deviceState)
    {
        DeviceId = deviceId;
        DeviceState = deviceState;
    }

    public string DeviceId { get; }

    public DeviceState DeviceState { get; }
}
