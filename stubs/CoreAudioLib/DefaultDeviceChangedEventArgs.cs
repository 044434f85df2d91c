// Stand-in for CoreAudioLib.DefaultDeviceChangedEventArgs (IMMNotificationClient::OnDefaultDeviceChanged).
using CoreAudioLib.Enums;

namespace CoreAudioLib;

public class DefaultDeviceChangedEventArgs : EventArgs
{
    internal DefaultDeviceChangedEventArgs(string deviceId, DataFlow dataFlow, Role role)
    {
        DeviceId = deviceId;
        DataFlow = dataFlow;
        Role = role;
    }

    public string DeviceId { get; }

    public DataFlow DataFlow { get; }

    public Role Role { get; }

    /// <summary>Looks up the new default endpoint among the endpoints the enumerator finds.</summary>
    public bool TryGetDevice(out MMDevice? device)
    {
        // The stub enumerator lists no endpoints, so this always yields null and false.
        using var enumerator = new MMDeviceEnumerator();
        using var devices = enumerator.EnumAudioEndpoints(DataFlow, DeviceState.All);
        device = devices.FirstOrDefault(d => string.Equals(d.DeviceId, DeviceId, StringComparison.OrdinalIgnoreCase));
        return device != null;
    }
}
