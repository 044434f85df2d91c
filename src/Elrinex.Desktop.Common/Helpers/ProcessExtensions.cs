/*
 * Starts a program on the interactive user's desktop from a process running outside that user's
 * session. GetInteractiveSessionId picks the session. RunImpersonatedProcess then takes that
 * session's user token, makes a primary token from it, builds the user's own environment block and
 * launches the command line with them on the interactive desktop. Whatever native resource the
 * launch path acquires is released in finally blocks, on success and on early returns alike, and
 * the new process's handles are closed at once, so callers get only its id. NativeMethods holds
 * the Win32 declarations and the structures they marshal.
 */
using System.Runtime.InteropServices;
using System.Text;
using Serilog;

namespace Elrinex.Desktop.Common.Helpers;

public static class ProcessExtensions
{
    /// <summary>
    /// Starts a process in the session of the interactive (logged-on) user, with that user's token and environment.
    /// Meant for a caller running as SYSTEM (the updater started by the service or the scheduler).
    /// </summary>
    /// <param name="appPath">Executable to start, or null to take it from the start of <paramref name="cmdLine"/>.</param>
    /// <param name="logger">Logger.</param>
    /// <param name="cmdLine">Full command line (quoted executable path first, as the started process sees it).</param>
    /// <param name="workingDir">Working directory, or null for the caller's.</param>
    /// <returns>Process id of the started process, 0 when it could not be started.</returns>
    public static uint RunImpersonatedProcess(string? appPath, ILogger logger, string cmdLine, string? workingDir)
    {
        // Every handle starts at zero so the finally block can tell which ones were actually
        // obtained when an early return leaves the later ones unset.
        var userToken = IntPtr.Zero;
        var primaryToken = IntPtr.Zero;
        var environment = IntPtr.Zero;
        // A default PROCESS_INFORMATION has zero handles, so the finally block closes nothing for
        // it when CreateProcessAsUser is never reached.
        var processInfo = new NativeMethods.PROCESS_INFORMATION();

        try
        {
            var sessionId = GetInteractiveSessionId();
            // GetInteractiveSessionId falls back to WTSGetActiveConsoleSessionId, which returns
            // 0xFFFFFFFF when no session is attached to the console.
            if (sessionId == NativeMethods.InvalidSessionId)
            {
                logger.Error("RunImpersonatedProcess: no interactive user session found");
                return 0;
            }

            // Fails when the session has no logged-on user or the caller lacks the privilege to
            // query user tokens; the returned token is closed in the finally block.
            if (!NativeMethods.WTSQueryUserToken(sessionId, out userToken))
            {
                logger.Error($"RunImpersonatedProcess: WTSQueryUserToken failed for session {sessionId}. Last error: {Marshal.GetLastWin32Error()}");
                return 0;
            }

            // A separate primary token is duplicated with MAXIMUM_ALLOWED access; both
            // CreateEnvironmentBlock and CreateProcessAsUser use this copy, and it is closed
            // separately from userToken.
            if (!NativeMethods.DuplicateTokenEx(userToken, NativeMethods.MaximumAllowed, IntPtr.Zero,
                    NativeMethods.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, NativeMethods.TOKEN_TYPE.TokenPrimary,
                    out primaryToken))
            {
                logger.Error($"RunImpersonatedProcess: DuplicateTokenEx failed. Last error: {Marshal.GetLastWin32Error()}");
                return 0;
            }

            // Passing false builds the block from the user's profile only, without merging in the
            // calling process's environment.
            if (!NativeMethods.CreateEnvironmentBlock(out environment, primaryToken, false))
            {
                logger.Error($"RunImpersonatedProcess: CreateEnvironmentBlock failed. Last error: {Marshal.GetLastWin32Error()}");
                return 0;
            }

            // cb must hold the structure's size; winsta0\default puts the new process on the
            // interactive desktop rather than on the desktop of the calling process.
            var startupInfo = new NativeMethods.STARTUPINFO
            {
                cb = Marshal.SizeOf<NativeMethods.STARTUPINFO>(),
                lpDesktop = @"winsta0\default"
            };

            // CreateProcessAsUserW may write into the command line, so it gets a buffer of its own
            var commandLine = new StringBuilder(cmdLine);
            // CreateUnicodeEnvironment is required because CreateEnvironmentBlock produces a
            // Unicode block; handle inheritance is off, and with a null appPath the executable is
            // taken from the first token of the command line.
            if (!NativeMethods.CreateProcessAsUser(primaryToken, appPath, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    NativeMethods.CreateUnicodeEnvironment | NativeMethods.NormalPriorityClass, environment, workingDir,
                    ref startupInfo, out processInfo))
            {
                logger.Error($"RunImpersonatedProcess: CreateProcessAsUser failed for '{cmdLine}'. Last error: {Marshal.GetLastWin32Error()}");
                return 0;
            }

            logger.Information($"RunImpersonatedProcess: started process {processInfo.dwProcessId} in session {sessionId}: {cmdLine}");
            // The process keeps running after its handles are closed in the finally block; callers
            // can only track it by this id.
            return processInfo.dwProcessId;
        }
        finally
        {
            // Closing the thread and process handles only releases this process's references; it
            // does not end the started process.
            if (processInfo.hThread != IntPtr.Zero)
            {
                NativeMethods.CloseHandle(processInfo.hThread);
            }

            if (processInfo.hProcess != IntPtr.Zero)
            {
                NativeMethods.CloseHandle(processInfo.hProcess);
            }

            if (environment != IntPtr.Zero)
            {
                // The environment block is released with DestroyEnvironmentBlock, not CloseHandle.
                NativeMethods.DestroyEnvironmentBlock(environment);
            }

            if (primaryToken != IntPtr.Zero)
            {
                NativeMethods.CloseHandle(primaryToken);
            }

            if (userToken != IntPtr.Zero)
            {
                NativeMethods.CloseHandle(userToken);
            }
        }
    }

    /// <summary>
    /// The active user session (also a remote one); the physical console's session when none is active.
    /// </summary>
    private static uint GetInteractiveSessionId()
    {
        var sessions = IntPtr.Zero;
        try
        {
            // IntPtr.Zero addresses the local server, with reserved 0 and version 1; on failure no
            // sessions are scanned and the console fallback applies.
            if (NativeMethods.WTSEnumerateSessions(IntPtr.Zero, 0, 1, out sessions, out var count))
            {
                // The sessions come back as one contiguous native array, so each entry is read at
                // its index times the marshalled struct size.
                var size = Marshal.SizeOf<NativeMethods.WTS_SESSION_INFO>();
                for (var i = 0; i < count; i++)
                {
                    var session = Marshal.PtrToStructure<NativeMethods.WTS_SESSION_INFO>(sessions + i * size);
                    // The first active session in enumeration order wins, whether it is the
                    // console or a remote one.
                    if (session.State == NativeMethods.WTS_CONNECTSTATE_CLASS.WTSActive)
                    {
                        return session.SessionID;
                    }
                }
            }
        }
        finally
        {
            if (sessions != IntPtr.Zero)
            {
                // Runs even when the loop returns early, so the enumeration buffer is freed on
                // every path.
                NativeMethods.WTSFreeMemory(sessions);
            }
        }

        // This value may be the console session of a disconnected user, or 0xFFFFFFFF when no
        // session is attached to the console.
        return NativeMethods.WTSGetActiveConsoleSessionId();
    }

    private static class NativeMethods
    {
        internal const uint InvalidSessionId = 0xFFFFFFFF;
        internal const uint MaximumAllowed = 0x02000000;
        internal const uint CreateUnicodeEnvironment = 0x00000400;
        internal const uint NormalPriorityClass = 0x00000020;

        /// <summary>
        /// Member order gives the values 0 to 3 that the native impersonation-level parameter
        /// expects.
        /// </summary>
        internal enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityAnonymous,
            SecurityIdentification,
            SecurityImpersonation,
            SecurityDelegation
        }

        /// <summary>
        /// TokenPrimary must be 1 to match the native token type.
        /// </summary>
        internal enum TOKEN_TYPE
        {
            TokenPrimary = 1,
            TokenImpersonation
        }

        /// <summary>
        /// Order matters: WTSActive must be 0 to compare against the state marshalled from
        /// WTS_SESSION_INFO.
        /// </summary>
        internal enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct WTS_SESSION_INFO
        {
            public uint SessionID;
            /// <summary>
            /// The station name is kept as a raw pointer and never read; only the id and state are
            /// used.
            /// </summary>
            public IntPtr pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct STARTUPINFO
        {
            public int cb;
            public string? lpReserved;
            public string? lpDesktop;
            public string? lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [DllImport("kernel32.dll")]
        internal static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        internal static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version,
            out IntPtr ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll")]
        internal static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        internal static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess,
            IntPtr lpTokenAttributes, SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType,
            out IntPtr phNewToken);

        [DllImport("userenv.dll", SetLastError = true)]
        internal static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("userenv.dll", SetLastError = true)]
        internal static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        /// <summary>
        /// The explicit W entry point with Unicode marshalling matches the wide strings in
        /// STARTUPINFO and the command-line buffer.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool CreateProcessAsUser(IntPtr hToken, string? lpApplicationName,
            StringBuilder lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles,
            uint dwCreationFlags, IntPtr lpEnvironment, string? lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);
    }
}
