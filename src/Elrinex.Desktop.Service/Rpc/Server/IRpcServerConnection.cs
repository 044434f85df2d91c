/*
 * Adds disposal and an awaitable, cancellable wait for disconnect to those notification calls.
 */
namespace Elrinex.Desktop.Service.Rpc.Server;

public interface IRpcServerConnection : IDisposable, IRpcServerApi
{
    Task WaitForDisconnect(CancellationToken cancellationToken);
}
