/*
 * Finds the proxy, if any, that WinHTTP would use for a given URL, by reading the current user's
 * Internet Explorer proxy settings and passing them to WinHTTP's automatic proxy lookup. One
 * WinHTTP session handle is opened in the constructor, shared by every lookup and closed in
 * Disposing. When the process runs as LocalSystem, GetProxyEx runs the lookup while impersonating
 * the token returned by UserTokenHandler.Get, so the per-user settings read are that token's
 * rather than the system account's.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Serilog;

namespace Elrinex.Desktop.Common.Helpers;

public class WebProxyResolver : DisposableObj
{
    private readonly ILogger _logger;
    /// <summary>
    /// Native session handle; Disposing closes it only when it is non-zero, so a failed WinHttpOpen
    /// is never passed to WinHttpCloseHandle.
    /// </summary>
    private readonly nint _httpSession = IntPtr.Zero;

    public WebProxyResolver(ILogger logger)
    {
        _logger = logger;
        _httpSession = NativeMethods.WinHttpOpen("Windows", NativeMethods.AccessType.NoProxy, null, null, 0);
    }


    ~WebProxyResolver()
    {
        // Cleanup goes through the base class's Dispose(false) path when the object was never
        // disposed explicitly.
        this.Dispose(false);
    }

    public WebProxy? GetProxyEx(string destination)
    {
        using var currentUser = WindowsIdentity.GetCurrent();
        WebProxy? res;
        // Only the system account is impersonated; any other identity reads its own settings
        // directly, on the calling thread.
        if (currentUser.IsSystem)
        {
            using var userToken = new SafeAccessTokenHandle(UserTokenHandler.Get(_logger));
            res = WindowsIdentity.RunImpersonated(
                userToken,
                () =>
                {
                    return GetProxy(destination);
                });
        }
        else
        {
            res = GetProxy(destination);
        }

        return res;
    }


    public WebProxy? GetProxy(string destination)
    {
        WebProxy? proxy = null;
        NativeMethods.WINHTTP_CURRENT_USER_IE_PROXY_CONFIG proxyConfig = new();

        // On failure proxyConfig keeps its defaults (no auto-detect, no PAC URL), so the lookup
        // below still runs with only the static and connection-manager flags set.
        if (!NativeMethods.WinHttpGetIEProxyConfigForCurrentUser(ref proxyConfig))
        {
            _logger.Error($"WinHttpGetIEProxyConfigForCurrentUser() failed. Last error: {Marshal.GetLastPInvokeError()}");
        }

        NativeMethods.WINHTTP_AUTOPROXY_OPTIONS AutoProxyOptions = new()
        {
            AutoLogonIfChallenged = false,
            Flags = NativeMethods.AutoProxyFlags.AutoProxyAllowStatic | NativeMethods.AutoProxyFlags.AutoProxyAllowCm,
        };

        if (proxyConfig.fAutoDetect)
        {
            AutoProxyOptions.Flags |= NativeMethods.AutoProxyFlags.AutoDetect;
            AutoProxyOptions.AutoDetectFlags = NativeMethods.AutoDetectType.Dhcp | NativeMethods.AutoDetectType.DnsA;
        }

        if (!string.IsNullOrEmpty(proxyConfig.lpszAutoConfigUrl))
        {
            AutoProxyOptions.Flags |= NativeMethods.AutoProxyFlags.AutoProxyConfigUrl;
            AutoProxyOptions.AutoConfigUrl = proxyConfig.lpszAutoConfigUrl;
        }

        // Returns null when the lookup fails or when WinHTTP reports an empty proxy string (a
        // direct connection); a non-empty string becomes the WebProxy address.
        if (!NativeMethods.WinHttpGetProxyForUrl(_httpSession, destination, ref AutoProxyOptions, out NativeMethods.WINHTTP_PROXY_INFO proxyInfo))
        {
            _logger.Error($"WinHttpGetProxyForUrl() failed. Last error: {Marshal.GetLastPInvokeError()}");
        }
        else if (!string.IsNullOrEmpty(proxyInfo.Proxy))
        {
            proxy = new WebProxy(proxyInfo.Proxy);
        }

        _logger.Information("Access to " + destination + " via proxy " + (proxyInfo.Proxy ?? "Undefined"));
        return proxy;
    }

    protected override void Disposing()
    {
        base.Disposing();
        if (_httpSession != IntPtr.Zero)
        {
            NativeMethods.WinHttpCloseHandle(_httpSession);
        }
    }
}
