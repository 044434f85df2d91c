// Windows.Win32.Foundation.BOOL as the CsWin32 generator (Microsoft.Windows.CsWin32) emits it for PInvoke.cs.
// The project declares its own copy: WPF's assemblies carry internal ones of the same name (CS0122 otherwise).
namespace Windows.Win32.Foundation
{
    /// <summary>The Win32 BOOL: a 32-bit integer where any non-zero value is true.</summary>
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
    internal readonly partial struct BOOL
    {
        internal readonly int Value;

        /// <summary>
        /// The stored integer is kept unchanged, so values such as 2 or -1 pass through as they
        /// are.
        /// </summary>
        internal BOOL(int value) => this.Value = value;

        /// <summary>
        /// True is always stored as 1 and false as 0.
        /// </summary>
        internal BOOL(bool value) => this.Value = value ? 1 : 0;

        /// <summary>
        /// Any non-zero value reads as true, for example 2 or -1. Only 0 is false.
        /// </summary>
        public static implicit operator bool(BOOL value) => value.Value != 0;

        public static implicit operator BOOL(bool value) => new BOOL(value);
    }
}
