namespace Elrinex.Desktop.Common.Rpc.Shared
{
    /// <summary>
    /// Auto-update state of the service, reported over RPC.
    /// </summary>
    public enum ServiceState
    {
        /// <summary>
        /// None is the zero value, which is what an unset state reads as.
        /// </summary>
        None,
        Started,
        Downloading,
        Downloaded,
        UpdateNotAvailable
    }
}
