using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Elrinex.Desktop.Common.Rpc.Shared;

namespace Elrinex.Desktop.Common.Services.Impl;

/// <summary>
/// A client that does nothing, when sourceside doesn't need to auto update
/// </summary>
public class NullAutoUpdateClient : IAutoUpdateClient
{
    /// <summary>
    /// Only records that Dispose ran. No resources are held.
    /// </summary>
    private bool _disposedValue;

    public void ConnectService()
    {
    }

    public Task StartDownloadAsync(DownloadParams p)
    {
        return Task.CompletedTask;
    }

    public Task ResetServiceStateAsync()
    {
        return Task.CompletedTask;
    }

    public Task RestartMachineAsync()
    {
        return Task.CompletedTask;
    }

    public Task ClearRestartFlag()
    {
        return Task.CompletedTask;
    }

    public Task StartInstallAsync()
    {
        return Task.CompletedTask;
    }

    public Task<ServiceState> GetServiceStateAsync()
    {
        // Always reports that no update is available, so this client never signals an update.
        return Task.FromResult(ServiceState.UpdateNotAvailable);
    }

    /// <summary>
    /// Repeated calls do nothing after the first.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            _disposedValue = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
