/*
 * Opens one instance of the service's named pipe, waits for a client on it and returns the RPC
 * connection object that serves that client. Each call creates its own pipe instance and
 * connection, so a caller loops over AcceptConnection to take clients one at a time. The
 * connection is given its pipe server only after a client has connected.
 */
using PipeMethodCalls;
using Elrinex.Desktop.Common.Rpc.Shared;
using Elrinex.Desktop.Service.Rpc.Server;
using Serilog;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using PipeMethodCalls.NetJson;

namespace Elrinex.Desktop.Service.Services.Impl;

public class RpcServerListener: IRpcServerListener
{
    private readonly ILogger _logger;
    private readonly IRpcServerConnectionFactory _rpcServerConnectionFactory;

    public RpcServerListener(ILogger logger, IRpcServerConnectionFactory rpcServerConnectionFactory)
    {
        _logger = logger;
        _rpcServerConnectionFactory = rpcServerConnectionFactory;
    }

    public async Task<IRpcServerConnection> AcceptConnection(CancellationToken cancellationToken)
    {
        PipeServerWithCallback<IRpcCallbackApi, IRpcApi>? server = null;
        try
        {
            _logger.Information($"RpcServerListener.AcceptConnection() PipeName:\\\\.\\pipe\\ElrinexDesktopService-NC");
            var pipeSecurity = new PipeSecurity();

            // allow Users Modify & Read
            var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            // Built-in Users get read and write, which is enough to exchange calls but doesn't
            // include changing the pipe's permissions.
            pipeSecurity.AddAccessRule(new PipeAccessRule(usersSid, PipeAccessRights.ReadWrite, AccessControlType.Allow));

            // allow Administrators FullControl
            var adminSid = WindowsIdentity.GetCurrent().Owner;
            // This rule goes to the owner SID of the process's own identity, not to a fixed group.
            pipeSecurity.AddAccessRule(new PipeAccessRule(adminSid, PipeAccessRights.FullControl, AccessControlType.Allow));

            // MaxAllowedServerInstances lets several instances of this pipe name exist at once, so
            // a new client can connect while earlier ones are still being served. The pipe uses
            // byte mode with 1024-byte buffers in each direction.
            var serverStream = NamedPipeServerStreamAcl.Create("\\\\.\\pipe\\ElrinexDesktopService-NC",
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                1024,
                1024,
                pipeSecurity);

            var serverConnection = _rpcServerConnectionFactory.Create();
            // The handler factory returns the single connection created above, so every call from
            // this client lands on that object.
            server = new PipeServerWithCallback<IRpcCallbackApi, IRpcApi>(new NetJsonPipeSerializer(), serverStream,
                () => serverConnection);
            // Cancelling the token ends the wait with an exception, which the catch block logs,
            // disposes and rethrows.
            await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            serverConnection.SetPipeServer(server);
            _logger.Information($"RpcServerListener.AcceptConnection() returning serverConnection");
            return serverConnection;
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failure setting up RPC: " + e.Message);
            server?.Dispose(); // no client took this pipe: close it and its stream
            throw;
        }
    }
}
