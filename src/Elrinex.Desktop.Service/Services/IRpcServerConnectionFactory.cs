/*
 * Builds a new connection, returned as the concrete RpcServerConnection type, not the interface.
 */
using Elrinex.Desktop.Service.Rpc.Server;

namespace Elrinex.Desktop.Service.Services;

public interface IRpcServerConnectionFactory
{
    RpcServerConnection Create();
}
