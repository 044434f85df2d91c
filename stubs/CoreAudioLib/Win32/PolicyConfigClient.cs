// Stand-in for CoreAudioLib.Win32.PolicyConfigClient (the IPolicyConfig COM client that sets default endpoints).
// The stand-in has no audio endpoints, so every device id is unknown and the call fails as Core Audio does.
using CoreAudioLib.Enums;

namespace CoreAudioLib.Win32;

public class PolicyConfigClient
{
    public void SetDefaultEndpoint(string deviceId, Role role)
    {
        throw CoreAudioErrors.EndpointNotFound($"Cannot make '{deviceId}' the default {role} endpoint");
    }

    public void SetEndpointVisibility(string deviceId, bool visible)
    {
        throw CoreAudioErrors.EndpointNotFound($"Cannot set the visibility of '{deviceId}' to {visible}");
    }
}
