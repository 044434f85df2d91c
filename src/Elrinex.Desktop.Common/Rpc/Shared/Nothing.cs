/*
 * Empty result type for RPC calls that return no data; AtAll creates a new instance on each
 * access.
 */
namespace Elrinex.Desktop.Common.Rpc.Shared
{
    public sealed record Nothing
    {
        public static Nothing AtAll => new();
    }
}
