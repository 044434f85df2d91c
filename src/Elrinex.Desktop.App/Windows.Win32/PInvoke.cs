// CsWin32 generator (Microsoft.Windows.CsWin32) output for this project: the console functions ConsoleHelper calls.
// The generator emits these internal to each project that uses them; 004's copy is internal to 004.
#pragma warning disable 1591
namespace Windows.Win32
{
    using global::System.CodeDom.Compiler;
    using global::System.Runtime.InteropServices;
    using global::System.Runtime.Versioning;

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
    internal static class PInvoke
    {
        /// <inheritdoc cref="Windows.Win32.System.Console.AttachConsole(uint)"/>
        [DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows5.1.2600")]
        internal static extern Windows.Win32.Foundation.BOOL AttachConsole(uint dwProcessId);

        /// <inheritdoc cref="Windows.Win32.System.Console.AllocConsole()"/>
        [DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows5.0")]
        internal static extern Windows.Win32.Foundation.BOOL AllocConsole();
    }
}

namespace Windows.Win32.Foundation
{
    /// <summary>The Win32 BOOL: a 32-bit integer where any non-zero value is true.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
    internal readonly partial struct BOOL
    {
        internal readonly int Value;

        internal BOOL(int value) => this.Value = value;

        public static implicit operator bool(BOOL value) => value.Value != 0;
    }
}
