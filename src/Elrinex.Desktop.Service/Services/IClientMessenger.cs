/*
 * Extends the notification calls with a set of client connections that can be added, removed and
 * counted.
 */
using Elrinex.Desktop.Service.Rpc.Server;

namespace Elrinex.Desktop.Service.Services;

public interface IClientMessenger : IRpcServerApi
{
    void AddConnection(IRpcServerConnection connection);

    void RemoveConnection(IRpcServerConnection connection);

    int GetNumConnectedClients();
}
