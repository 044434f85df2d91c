/*
 * Connects the app to the update service over the RPC connection manager. Commands such as state
 * queries, reset, download, install, machine restart and clearing the restart flag pass straight
 * through. Update events from the manager become messenger messages for the rest of the app. The
 * handlers are attached in the constructor, and ConnectService starts the connection keep-alive.
 * This client disposes the manager it was given.
 */
using CommunityToolkit.Mvvm.Messaging;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models.Rpc;
using Elrinex.Desktop.Common.Rpc.Shared;
using Serilog;
using System.Collections.Immutable;

namespace Elrinex.Desktop.Common.Services.Impl
{
    public class AutoUpdateClient : IAutoUpdateClient, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IRpcConnectionManager _rpcConnectionManager;
        private readonly IMessenger _messenger;
        private bool _disposedValue;

        public AutoUpdateClient(ILogger logger, IRpcConnectionManager rpcConnectionManager, IMessenger messenger)
        {
            _logger = logger;
            _rpcConnectionManager = rpcConnectionManager;
            _messenger = messenger;

            // All six update events are subscribed for the client's lifetime; Dispose does not
            // unsubscribe them.
            _rpcConnectionManager.UpdateDownloadCompleteReceived += OnUpdateDownloadCompleteReceived;
            _rpcConnectionManager.UpdateDownloadProgressReceived += OnUpdateDownloadProgressReceived;
            _rpcConnectionManager.UpdateDownloadStartedReceived += OnUpdateDownloadStartedReceived;
            _rpcConnectionManager.UpdateStartingReceived += OnUpdateStartingReceived;
            _rpcConnectionManager.UpdateStartedReceived += OnUpdateStartedReceived;
            _rpcConnectionManager.UpdateFailedReceived += OnUpdateFailedReceived;
        }

        /// <summary>
        /// Starts the keep-alive on the manager; the async commands below all go through the same
        /// manager.
        /// </summary>
        public void ConnectService()
        {
            _rpcConnectionManager.StartConnectionKeepAlive();
        }

        /// <summary>
        /// Returns the manager's state unchanged, and any failure from the RPC call propagates to
        /// the caller.
        /// </summary>
        public async Task<ServiceState> GetServiceStateAsync()
        {
            return await _rpcConnectionManager.GetServiceStateAsync();
        }

        public async Task ResetServiceStateAsync()
        {
            _logger.Information($"AutoUpdateClient::ResetServiceStateAsync()");
            await _rpcConnectionManager.ResetServiceStatusAsync();
        }

        public async Task StartDownloadAsync(DownloadParams p)
        {
            _logger.Information("AutoUpdateClient::StartDownloadAsync()");
            await _rpcConnectionManager.StartDownloadAsync(p);
        }

        /// <summary>
        /// Only logs and forwards; the decision to restart is left to the service side.
        /// </summary>
        public async Task RestartMachineAsync()
        {
            _logger.Information("AutoUpdateClient::RestartMachineAsync()");
            await _rpcConnectionManager.RestartMachineAsync();
        }

        public async Task ClearRestartFlag()
        {
            _logger.Information("AutoUpdateClient::ClearRestartFlag()");
            await _rpcConnectionManager.ClearRestartFlag();
        }

        public async Task StartInstallAsync()
        {
            _logger.Information("AutoUpdateClient::StartInstallAsync()");
            await _rpcConnectionManager.StartInstallAsync();
        }

        private void OnUpdateStartingReceived(object? sender, UpdateStartingEventArgs e)
        {
            _logger.Information($"AutoUpdateClient::OnUpdateStartingReceived(): version: {e.Version}");
            _messenger.Send(new UpdateStartingMessage(e.Version));
        }

        private void OnUpdateFailedReceived(object? sender, UpdateFailedEventArgs e)
        {
            _logger.Information($"AutoUpdateClient::OnUpdateFailedReceived(): Error: {e.ErrorMessage}");
            _messenger.Send(new UpdateFailedMessage(e.ErrorMessage));
        }

        private void OnUpdateStartedReceived(object? sender, EventArgs e)
        {
            _logger.Information($"AutoUpdateClient::OnUpdateStartedReceived()");
            _messenger.Send(new UpdateStartedMessage());
        }

        /// <summary>
        /// Download start is only logged; unlike the other update events, no message is sent.
        /// </summary>
        private void OnUpdateDownloadStartedReceived(object? sender, UpdateDownloadStartedEventArgs e)
        {
            _logger.Information($"AutoUpdateClient::OnUpdateDownloadStartedReceived(): fileName: {e.FileName} bytesToReceive: {e.BytesToReceive}");
        }

        private void OnUpdateDownloadProgressReceived(object? sender, UpdateDownloadProgressEventArgs e)
        {
            _logger.Information($"AutoUpdateClient::OnUpdateDownloadProgressReceived(): progress%: {e.ProgressPercentage} receivedBytes: {e.ReceivedBytesSize}");
            // The percentage and the received byte count are passed on as the manager reported
            // them.
            _messenger.Send(new UpdateDownloadProgressMessage(e.ProgressPercentage, e.ReceivedBytesSize));
        }

        private void OnUpdateDownloadCompleteReceived(object? sender, UpdateDownloadCompleteEventArgs e)
        {
            _logger.Information($"AutoUpdateClient::OnUpdateDownloadCompleteReceived()");
            // One message covers every outcome: the cancelled flag, error message and download
            // time are passed on for subscribers to interpret.
            _messenger.Send(new UpdateDownloadCompleteMessage(e.IsCancelled, e.ErrorMessage, e.DownloadTime));
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Disposing the injected manager ends it for any other holder of the same
                    // instance as well.
                    _rpcConnectionManager.Dispose();
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
