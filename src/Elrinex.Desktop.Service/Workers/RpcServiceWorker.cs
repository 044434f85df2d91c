/*
 * Accepts RPC client connections in a loop once the startup latch is released, and hands each
 * connection to a background task. That task registers the connection with the shared client
 * messenger, waits for the client to disconnect, then unregisters and disposes it. Any failure
 * while accepting a connection, other than cancellation, ends the whole process.
 */
using Elrinex.Desktop.Service.Rpc.Server;
using Elrinex.Desktop.Service.Services;
using Serilog;
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace Elrinex.Desktop.Service.Workers;

public class RpcServiceWorker : BackgroundService
{
    private readonly ILogger _logger;
    private readonly IClientMessenger _clientMessenger;
    private readonly IRpcServerListenerFactory _rpcServerListenerFactory;
    private readonly IAppStartupWaiter _appStartupWaiter;

    public RpcServiceWorker(
        ILogger logger,
        IClientMessenger clientMessenger,
        IRpcServerListenerFactory rpcServerListenerFactory,
        IAppStartupWaiter appStartupWaiter)
    {
        _logger = logger;
        _clientMessenger = clientMessenger;
        _rpcServerListenerFactory = rpcServerListenerFactory;
        _appStartupWaiter = appStartupWaiter;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // This blocks until `ServiceWorker` calls `AppStartupCompleted`.
            await _appStartupWaiter.WaitForAppStartup(stoppingToken);
        }
        catch (OperationCanceledException)
        {
            _logger.Information($"{nameof(RpcServiceWorker)} {nameof(_appStartupWaiter.WaitForAppStartup)} cancelled due to {nameof(stoppingToken)}");
            // If the service stops before startup completes, the worker ends without ever
            // listening.
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {            
            try
            {
                _logger.Information("Other Worker running at: {time}", DateTimeOffset.Now);
                // Every accept is preceded by a one-second pause. A cancelled delay throws and is
                // handled by the catch below.
                await Task.Delay(1000, stoppingToken);

                _logger.Information($"Waiting for incoming RPC connection...");
                // A new listener is created for each connection rather than reused across
                // iterations.
                var rpcServerListener = _rpcServerListenerFactory.Create();
                IRpcServerConnection serverConnection = await rpcServerListener.AcceptConnection(stoppingToken);
                _logger.Information($"Connection established");

                // Fire-and-forget, so the loop can accept the next client straight away.
                // `HandleConnectionAsync` catches its own exceptions, so nothing escapes
                // unobserved.
                _ = Task.Run(() => HandleConnectionAsync(serverConnection, stoppingToken));
            }
            catch (OperationCanceledException)
            {
                // After this log the loop condition is true and the loop exits normally.
                _logger.Information($"{nameof(RpcServiceWorker)} {nameof(ExecuteAsync)} canceled due to {nameof(stoppingToken)} being triggered");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"{nameof(RpcServiceWorker)} Failed: {ex.Message}");
                // Any other failure terminates the whole process with exit code 1, which also
                // stops `ServiceWorker`.
                Environment.Exit(1);
            }
        }
    }

    private async Task HandleConnectionAsync(IRpcServerConnection serverConnection, CancellationToken stoppingToken)
    {
        try
        {
            _logger.Information($"{nameof(RpcServiceWorker)}.{nameof(HandleConnectionAsync)}() waiting for disconnect");
            // Registration makes this connection a target of the messenger's broadcasts, such as
            // the periodic message from `ServiceWorker`.
            _clientMessenger.AddConnection(serverConnection);
            await serverConnection.WaitForDisconnect(stoppingToken);
        }
        catch (OperationCanceledException)
        {
            _logger.Information($"{nameof(RpcServiceWorker)}.{nameof(HandleConnectionAsync)}() canceled due to {nameof(stoppingToken)} being triggered");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"{nameof(RpcServiceWorker)}.{nameof(HandleConnectionAsync)}() failed: {ex.Message}");
        }
        finally
        {
            try
            {
                _logger.Information($"{nameof(RpcServiceWorker)}.{nameof(HandleConnectionAsync)}() cleaning up serverConnection");
                // The `finally` runs on every exit path. It removes the connection from the
                // messenger before disposing it, so broadcasts stop reaching it first.
                _clientMessenger.RemoveConnection(serverConnection);
                serverConnection.Dispose();
            }
            catch (Exception ex)
            {
                // Cleanup failures are only logged and never propagate out of the detached task.
                _logger.Error(ex, $"{nameof(RpcServiceWorker)}.{nameof(HandleConnectionAsync)}() finally block failed: {ex.Message}");
            }
        }
    }
}
