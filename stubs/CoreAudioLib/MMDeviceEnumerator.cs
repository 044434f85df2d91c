// Stand-in for CoreAudioLib.MMDeviceEnumerator (the IMMDeviceEnumerator COM object).
// Windows audio endpoints are not rebuilt: the enumerator finds none, and there is no default endpoint,
// which Core Audio reports as E_NOTFOUND (callers catch it as "no device found").
using CoreAudioLib.Enums;

namespace CoreAudioLib;

public class MMDeviceEnumerator : IDisposable
{
    public MMDeviceCollection EnumAudioEndpoints(DataFlow dataFlow, DeviceState stateMask) => new([]);

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
        throw CoreAudioErrors.EndpointNotFound($"No default {dataFlow} endpoint for the {role} role");

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
