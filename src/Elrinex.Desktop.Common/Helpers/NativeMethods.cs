/*
 * Declares the WinHTTP entry points, constants and marshaled structures needed to find the proxy
 * for a URL. Each enum holds only the subset of WinHTTP values in use. The struct layouts follow
 * winhttp.h field for field, with strings marshaled as UTF-16 pointers. Session handles are nint,
 * and a handle from WinHttpOpen is released with WinHttpCloseHandle.
 */
using System.Runtime.InteropServices;

namespace Elrinex.Desktop.Common.Helpers;

/// <summary>
/// WinHTTP functions, flags and structures used by <see cref="WebProxyResolver"/> to resolve the proxy for a URL.
/// </summary>
internal static class NativeMethods
{
    private const string WinHttp = "winhttp.dll";

    /// <summary>WINHTTP_ACCESS_TYPE_* of WinHttpOpen and WINHTTP_PROXY_INFO.</summary>
    internal enum AccessType
    {
        /// <summary>
        /// WINHTTP_ACCESS_TYPE_NO_PROXY, the session's own access type and the value that marks a
        /// direct connection in WINHTTP_PROXY_INFO.
        /// </summary>
        NoProxy = 1
    }

    /// <summary>WINHTTP_AUTO_DETECT_TYPE_* of WINHTTP_AUTOPROXY_OPTIONS.dwAutoDetectFlags.</summary>
    [Flags]
    internal enum AutoDetectType
    {
        /// <summary>
        /// Flags combine: Dhcp | DnsA = 3 asks WinHTTP to look for a proxy auto-config file through
        /// both DHCP and DNS.
        /// </summary>
        Dhcp = 0x00000001,
        DnsA = 0x00000002
    }

    /// <summary>WINHTTP_AUTOPROXY_* of WINHTTP_AUTOPROXY_OPTIONS.dwFlags.</summary>
    [Flags]
    internal enum AutoProxyFlags
    {
        AutoDetect = 0x00000001,
        AutoProxyConfigUrl = 0x00000002,
        AutoProxyAllowStatic = 0x00000200,
        AutoProxyAllowCm = 0x00000400
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
    {
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAutoDetect;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpszAutoConfigUrl;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpszProxy;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpszProxyBypass;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WINHTTP_AUTOPROXY_OPTIONS
    {
        public AutoProxyFlags Flags;

        public AutoDetectType AutoDetectFlags;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? AutoConfigUrl;

        /// <summary>
        /// The reserved fields are private, so they stay zero while keeping the native layout.
        /// </summary>
        private IntPtr lpvReserved;

        private int dwReserved;

        [MarshalAs(UnmanagedType.Bool)]
        public bool AutoLogonIfChallenged;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WINHTTP_PROXY_INFO
    {
        public AccessType AccessType;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Proxy;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? ProxyBypass;
    }

    /// <summary>
    /// Returns 0 on failure, with the error code available through Marshal.GetLastWin32Error
    /// because SetLastError is set.
    /// </summary>
    [DllImport(WinHttp, CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint WinHttpOpen(string agent, AccessType accessType, string? proxy, string? proxyBypass, int flags);

    [DllImport(WinHttp, CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool WinHttpGetIEProxyConfigForCurrentUser(ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG proxyConfig);

    /// <summary>
    /// Returns false when no proxy can be worked out for the URL, e.g. when no auto-config file is
    /// found; the reason is in the last Win32 error.
    /// </summary>
    [DllImport(WinHttp, CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool WinHttpGetProxyForUrl(nint session, string url, ref WINHTTP_AUTOPROXY_OPTIONS autoProxyOptions,
        out WINHTTP_PROXY_INFO proxyInfo);

    [DllImport(WinHttp, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool WinHttpCloseHandle(nint handle);
}
