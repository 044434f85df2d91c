using System.Net;
using Serilog;

namespace Elrinex.Desktop.Common.Helpers;

/// <summary>
/// Resolves the proxy that Windows (WinHTTP, as the logged-on user sees it) uses for a destination URL.
/// </summary>
public static class HttpProxyConfig
{
    /// <summary>
    /// Returns the proxy for <paramref name="destination"/>, or null when it is reached directly.
    /// </summary>
    public static WebProxy? GetProxyEx(string destination, ILogger logger)
    {
        // Each call builds its own resolver and disposes it when the lookup returns; nothing is
        // cached between calls.
        using var resolver = new WebProxyResolver(logger);
        return resolver.GetProxyEx(destination);
    }
}
