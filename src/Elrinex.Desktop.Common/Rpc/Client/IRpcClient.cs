using Elrinex.Desktop.Common.Rpc.Shared;
using System;
using System.Threading.Tasks;

namespace Elrinex.Desktop.Common.Rpc.Client
{
    /// <summary>
    /// Named-pipe client of the service: calls <see cref="IRpcApi"/> and receives the <see cref="IRpcCallbackApi"/> callbacks.
    /// </summary>
    public interface IRpcClient : IRpcApi, IRpcCallbackApi, IDisposable
    {
        /// <summary>
        /// Waits up to connectionTimeout for the service's pipe to appear; throws
        /// ServerNamedPipeNotFoundException if it never does.
        /// </summary>
        Task ConnectAsync(TimeSpan connectionTimeout);
    }
}
