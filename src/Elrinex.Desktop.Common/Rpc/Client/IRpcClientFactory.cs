using Elrinex.Desktop.Common.Rpc.Shared;

namespace Elrinex.Desktop.Common.Rpc.Client
{
    /// <summary>
    /// Creates <see cref="IRpcClient"/>s that hand the service's callbacks to <c>callbackHandler</c>.
    /// </summary>
    public interface IRpcClientFactory
    {
        /// <summary>
        /// The handler may be null, in which case RpcClient ignores the service's callbacks.
        /// </summary>
        IRpcClient Create(IRpcCallbackApi? callbackHandler);
    }
}
