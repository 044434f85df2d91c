// Stand-in for the COM errors CoreAudioLib surfaces: Core Audio reports a missing endpoint as E_NOTFOUND.
using System.Runtime.InteropServices;

namespace CoreAudioLib;

internal static class CoreAudioErrors
{
    /// <summary>HRESULT_FROM_WIN32(ERROR_NOT_FOUND), returned by Core Audio for an endpoint that does not exist.</summary>
    internal const int E_NOTFOUND = unchecked((int)0x80070490);

    internal static COMException EndpointNotFound(string message) => new($"{message}: no such audio endpoint.", E_NOTFOUND);
}
