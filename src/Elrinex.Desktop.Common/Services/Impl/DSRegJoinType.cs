namespace Elrinex.Desktop.Common.Services.Impl
{
    /// <summary>
    /// Values are explicit, so reordering members keeps each number.
    /// </summary>
    public enum DSRegJoinType
    {
        DsregUnknown = 0, // Non-domain joined
        DsregDevice = 1, // Device registration
        DsregWorkplace = 2, // Workplace joined 
        DsregHybrid = 3 // Hybrid joined 
    };
}
