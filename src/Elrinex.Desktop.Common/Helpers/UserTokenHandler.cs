using System.Runtime.InteropServices;
using Serilog;

namespace Elrinex.Desktop.Common.Helpers;

/// <summary>
/// Gets the token of the user logged on to the active console session, so a service running as SYSTEM can act as that user.
/// </summary>
public static class UserTokenHandler
{
    /// <summary>
    /// WTSGetActiveConsoleSessionId returns this value when no session is attached to the console.
    /// </summary>
    private const uint NoActiveConsoleSession = 0xFFFFFFFF;

    /// <summary>
    /// Returns the primary token of the interactive user (the caller owns and closes it),
    /// or <see cref="IntPtr.Zero"/> when no user is logged on to the console or the token can't be obtained.
    /// </summary>
    public static IntPtr Get(ILogger logger)
    {
        // Only the physical console session is considered; a user connected over remote desktop is
        // not found.
        var sessionId = NativeMethods.WTSGetActiveConsoleSessionId();
        if (sessionId == NoActiveConsoleSession)
        {
            logger.Warning("UserTokenHandler.Get() no active console session");
            return IntPtr.Zero;
        }

        // Windows allows this call only for a caller running as SYSTEM; it fails when no user is
        // logged on to the session.
        if (!NativeMethods.WTSQueryUserToken(sessionId, out var token))
        {
            logger.Error($"UserTokenHandler.Get() WTSQueryUserToken() failed for session {sessionId}. Last error: {Marshal.GetLastPInvokeError()}");
            return IntPtr.Zero;
        }

        return token;
    }

    private static class NativeMethods
    {
        [DllImport("kernel32.dll")]
        internal static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);
    }
}
