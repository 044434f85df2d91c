namespace Windows.Win32.System.Power
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
    internal unsafe partial struct SYSTEM_POWER_STATUS
    {
        /// <summary>
        ///  Can be one of the values listed in the following table.
        /// </summary>
        internal byte ACLineStatus;
        /// <summary>
        ///  The battery charge status. Can be one or more of the following values.
        /// </summary>
        internal byte BatteryFlag;
        /// <summary>
        ///  The percentage of full battery charge remaining. This member can be a value in the range 0 to 100.
        /// </summary>
        internal byte BatteryLifePercent;
        /// <summary>
        ///  This member is a reserved field. Do not use.
        /// </summary>
        internal byte SystemStatusFlag;
        /// <summary>
        ///  The number of seconds of battery life remaining, or -1 if remaining seconds are unknown.
        /// </summary>
        internal uint BatteryLifeTime;
        /// <summary>
        ///  The number of seconds of battery life when at full charge, or -1 if full lifetime is unknown.
        /// </summary>
        internal uint BatteryFullLifeTime;
    }
}
