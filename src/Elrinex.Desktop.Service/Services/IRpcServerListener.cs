/*
 * Yields the next incoming connection as a task that takes a cancellation token.
 */
using Elrinex.Desktop.Service.Rpc.Server;

namespace Elrinex.Desktop.Service.Services;

public interface IRpcServerListener
{
    Task<IRpcServerConnection> AcceptConnection(CancellationToken cancellationToken);
}
