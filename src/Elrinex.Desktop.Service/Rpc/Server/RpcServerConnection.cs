/*
 * Serves one named-pipe client connection inside the service. Calls the client makes through
 * IRpcApi are answered from, or handed on to, the injected auto-update manager, and update events
 * are pushed back to the client through the IRpcCallbackApi callback side. SetPipeServer must run
 * before WaitForDisconnect or any outbound call. Outbound calls turn an ObjectDisposedException
 * into RpcConnectionDroppedException, so callers can tell a closed connection apart. The pipe
 * server is disposed once the remote end closes, or through Dispose.
 */
using Elrinex.Desktop.Common.Models.Installer;
using Elrinex.Desktop.Common.Rpc.Shared;
using Elrinex.Desktop.Service.Services;
using Serilog;
using IRpcApi = Elrinex.Desktop.Common.Rpc.Shared.IRpcApi;

namespace Elrinex.Desktop.Service.Rpc.Server;

public class RpcServerConnection(ILogger logger, IAutoUpdateManager autoUpdateManager) : IRpcServerConnection, Elrinex.Desktop.Common.Rpc.Shared.IRpcApi
{
    private readonly ILogger _logger = logger;
    private readonly IAutoUpdateManager _autoUpdateManager = autoUpdateManager;
    /// <summary>
    /// Null until SetPipeServer is called; every outbound call and both disposal paths share this
    /// one instance.
    /// </summary>
    private PipeMethodCalls.PipeServerWithCallback<IRpcCallbackApi, IRpcApi>? _pipeServer;
    private bool _disposedValue;

    public void SetPipeServer(PipeMethodCalls.PipeServerWithCallback<IRpcCallbackApi, IRpcApi> pipeServer)
    {
        _pipeServer = pipeServer;
    }

    public async Task WaitForDisconnect(CancellationToken cancellationToken)
    {
        if (_pipeServer == null)
        {
            throw new InvalidOperationException("PipeServer is null, cannot WaitForDisconnect");
        }

        // ContinueWith runs whether the wait completes, faults or is cancelled, so the server is
        // disposed in every case, and awaiting the continuation does not rethrow the wait's
        // exception or cancellation.
        await _pipeServer.WaitForRemotePipeCloseAsync(cancellationToken)
            .ContinueWith(v =>
            {
                _pipeServer.Dispose();
            }).ConfigureAwait(false);
    }

    public async Task SendMessageToClientAsync(string message)
    {
        try
        {
            // The null-forgiving operator means a call before SetPipeServer fails with
            // NullReferenceException, while a disposed server's ObjectDisposedException is passed
            // into RpcConnectionDroppedException.
            await _pipeServer!.InvokeAsync(x => x.MessageReceived(message))
                .ConfigureAwait(false);
        }
        catch (ObjectDisposedException odException)
        {
            throw new RpcConnectionDroppedException(odException);
        }
    }

    public async Task<string> SendToServerAsync(string message)
    {
        _logger.Information("RpcApiServiceHandler.SendToServerAsync(): " + message);

        // Fixed half-second delay before echoing; for example "abc" returns "Hello response from
        // server: abc" after about 500 ms.
        await Task.Delay(500).ConfigureAwait(false);

        return "Hello response from server: " + message;
    }

    protected virtual void Dispose(bool disposing)
    {
        // _disposedValue turns repeat Dispose calls into no-ops; the pipe server is only disposed
        // on the explicit path where disposing is true.
        if (!_disposedValue)
        {
            if (disposing)
            {
                _pipeServer?.Dispose();
            }

            _disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    public Task<ServiceState> GetServiceState()
    {
        // Returns the manager's current ServiceState as an already-completed task, the same value
        // GetServiceStateAsync gives.
        return Task.FromResult(_autoUpdateManager.ServiceState) ;
    }

    /// <summary>
    /// Each notify method makes one awaited callback invocation on the client and rewraps
    /// ObjectDisposedException the same way as SendMessageToClientAsync.
    /// </summary>
    public async Task NotifyAutoUpdateStartingAsync(Version version)
    {
        try
        {
            await _pipeServer!.InvokeAsync(x => x.UpdateStarting(version))
                .ConfigureAwait(false);
        }
        catch (ObjectDisposedException odException)
        {
            throw new RpcConnectionDroppedException(odException);
        }
    }

    public async Task NotifyAutoUpdateStartedAsync()
    {
        try
        {
            await _pipeServer!.InvokeAsync(x => x.UpdateStarted())
                .ConfigureAwait(false);
        }
        catch (ObjectDisposedException odException)
        {
            throw new RpcConnectionDroppedException(odException);
        }
    }

    public async Task NotifyAutoUpdateFailedAsync(string errorMessage)
    {
        try
        {
            await _pipeServer!.InvokeAsync(x => x.UpdateFailed(errorMessage))
                .ConfigureAwait(false);
        }
        catch (ObjectDisposedException odException)
        {
            throw new RpcConnectionDroppedException(odException);
        }
    }

    public async Task NotifyUpdateDownloadStartedAsync(string fileName, long bytesToReceive)
    {
        try
        {
            await _pipeServer!.InvokeAsync(x => x.UpdateDownloadStarted(fileName, bytesToReceive))
                .ConfigureAwait(false);
        }
        catch (ObjectDisposedException odException)
        {
            throw new RpcConnectionDroppedException(odException);
        }
    }

    public async Task NotifyUpdateDownloadProgressAsync(double progressPercentage, long receivedBytesSize)
    {
        try
        {
            // Percentage and byte count are forwarded as given, with no range check or conversion.
            await _pipeServer!.InvokeAsync(x => x.UpdateDownloadProgress(progressPercentage, receivedBytesSize))
                .ConfigureAwait(false);
        }
        catch (ObjectDisposedException odException)
        {
            throw new RpcConnectionDroppedException(odException);
        }
    }

    public async Task NotifyUpdateDownloadCompleteAsync(bool isCancelled, string errorMessage, DateTime downloadTime)
    {
        try
        {
            await _pipeServer!.InvokeAsync(x => x.UpdateDownloadComplete(isCancelled, errorMessage, downloadTime))
                .ConfigureAwait(false);
        }
        catch (ObjectDisposedException odException)
        {
            throw new RpcConnectionDroppedException(odException);
        }
    }

    public Task<ServiceState> GetServiceStateAsync()
    {
        return Task.FromResult(_autoUpdateManager.ServiceState);
    }

    public Task<Nothing> ResetServiceStatusAsync()
    {
        // The manager call's result, if any, is not awaited here or in the methods below, so the
        // client receives Nothing.AtAll as soon as the call returns, before any asynchronous work
        // finishes.
        _autoUpdateManager.ResetServiceStateAsync();

        return Task.FromResult(Nothing.AtAll);
    }

    public Task<Nothing> StartDownloadAsync(DownloadParams p)
    {
        _autoUpdateManager.StartDownloadAsync(p);

        return Task.FromResult(Nothing.AtAll);
    }

    public Task<Nothing> RestartMachineAsync()
    {
        _autoUpdateManager.RestartMachineAsync();

        return Task.FromResult(Nothing.AtAll);
    }

    public Task<Nothing> WriteActivationMechanismToRegistryAsync(string activationMechanism)
    {
        _autoUpdateManager.WriteActivationMechanismToRegistryAsync(activationMechanism);

        return Task.FromResult(Nothing.AtAll);
    }

    public Task<Nothing> ClearRestartFlag()
    {
        _autoUpdateManager.ClearRestartFlag();

        return Task.FromResult(Nothing.AtAll);
    }

    public Task<Nothing> StartInstallAsync()
    {
        _autoUpdateManager.StartInstallAsync();

        return Task.FromResult(Nothing.AtAll);
    }

    public Task<Nothing> CommitInstallationProvisioningStageInfo(string rootPath, string data)
    {
        try
        {
            // The full data string is written to the log before the commit is attempted.
            _logger.Information("Commit stage info: " + data);
            InstallationProvisioningStageInfo.Commit(rootPath, data);
        }
        catch (Exception e)
        {
            // Any exception from Commit is logged and swallowed, so the client still receives
            // Nothing.AtAll when the commit fails.
            _logger.Error(e, "Failed to commit installation provisioning stage info");
        }

        return Task.FromResult(Nothing.AtAll);
    }

    public Task<Nothing> CleanupInstallationProvisioningStageInfo(string rootPath)
    {
        // Unlike commit, an exception from Cleanup is not caught and leaves this method
        // synchronously instead of through a returned task.
        InstallationProvisioningStageInfo.Cleanup(rootPath);
        
        return Task.FromResult(Nothing.AtAll);
    }
}
