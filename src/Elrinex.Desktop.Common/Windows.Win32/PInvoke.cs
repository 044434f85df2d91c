#pragma warning disable 1591
namespace Windows.Win32
{
    using global::System;
    using global::System.CodeDom.Compiler;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Runtime.InteropServices;
    using global::System.Runtime.Versioning;


    /// <summary>
    /// Provides types and functions from the specified native library.
    /// </summary>
    /// <remarks>
    /// Calling conventions are indicated with underscore delimited suffixes, linking to
    /// https://learn.microsoft.com/en-us/cpp/cpp/calling-conventions when appropriate:
    /// <list type="bullet">
    /// <item><description><see href="https://learn.microsoft.com/en-us/cpp/cpp/cdecl"><c>__cdecl</c></see> is represented as <c>_Cdecl</c>.</description></item>
    /// <item><description><see href="https://learn.microsoft.com/en-us/cpp/cpp/stdcall"><c>__stdcall</c></see> functions have no calling convention suffix.</description></item>
    /// <item><description><see href="https://learn.microsoft.com/en-us/cpp/cpp/fastcall"><c>__fastcall</c></see> is represented as <c>_Fastcall</c>.</description></item>
    /// </list>
    /// Differing calling conventions are not a language feature in .NET and are provided as constants and suffixes for declaring unmanaged function pointers rather than overloads.
    /// </remarks>
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
    internal static class PInvoke
    {
        /// <inheritdoc cref="Windows.Win32.System.Power.GetSystemPowerStatus(Windows.Win32.System.Power.SYSTEM_POWER_STATUS*)"/>
        [DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows5.1.2600")]
        internal static extern unsafe Windows.Win32.Foundation.BOOL GetSystemPowerStatus(Windows.Win32.System.Power.SYSTEM_POWER_STATUS* lpSystemPowerStatus);

        /// <inheritdoc cref="Windows.Win32.Foundation.CloseHandle(HANDLE)"/>
        [DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows5.0")]
        internal static extern Windows.Win32.Foundation.BOOL CloseHandle(Windows.Win32.Foundation.HANDLE hObject);

        /// <inheritdoc cref="Windows.Win32.UI.WindowsAndMessaging.ShowWindow(Windows.Win32.Foundation.HWND, Windows.Win32.UI.WindowsAndMessaging.SHOW_WINDOW_CMD)"/>
        [DllImport("USER32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows5.0")]
        internal static extern Windows.Win32.Foundation.BOOL ShowWindow(Windows.Win32.Foundation.HWND hWnd, Windows.Win32.UI.WindowsAndMessaging.SHOW_WINDOW_CMD nCmdShow);

        /// <inheritdoc cref="Windows.Win32.UI.WindowsAndMessaging.SetForegroundWindow(Windows.Win32.Foundation.HWND)"/>
        [DllImport("USER32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows5.0")]
        internal static extern Windows.Win32.Foundation.BOOL SetForegroundWindow(Windows.Win32.Foundation.HWND hWnd);

        /// <inheritdoc cref="Windows.Win32.System.Power.GetSystemPowerStatus(out Windows.Win32.System.Power.SYSTEM_POWER_STATUS)"/>
        [SupportedOSPlatform("windows5.1.2600")]
        internal static unsafe Windows.Win32.Foundation.BOOL GetSystemPowerStatus(out Windows.Win32.System.Power.SYSTEM_POWER_STATUS lpSystemPowerStatus)
        {
            fixed (Windows.Win32.System.Power.SYSTEM_POWER_STATUS* pLpSystemPowerStatus = &lpSystemPowerStatus)
            {
                Windows.Win32.Foundation.BOOL __result = GetSystemPowerStatus(pLpSystemPowerStatus);
                return __result;
            }
        }
    }
}
