// Windows.Win32.Foundation.HWND as the CsWin32 generator (Microsoft.Windows.CsWin32) emits it for PInvoke.cs.
// The project declares its own copy: WPF's assemblies carry internal ones of the same name (CS0122 otherwise).
namespace Windows.Win32.Foundation
{
    /// <summary>A Win32 window handle.</summary>
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
    internal readonly partial struct HWND
    {
        internal readonly global::System.IntPtr Value;

        internal HWND(global::System.IntPtr value) => this.Value = value;

        /// <summary>
        /// Reading the raw pointer out is implicit, since a window handle always is one.
        /// </summary>
        public static implicit operator global::System.IntPtr(HWND value) => value.Value;

        /// <summary>
        /// Going the other way needs a cast, so a plain IntPtr never turns into an HWND without
        /// one.
        /// </summary>
        public static explicit operator HWND(global::System.IntPtr value) => new HWND(value);
    }
}
