/*
 * Talks to the desktop service over a named pipe. Outgoing calls go through a PipeMethodCalls
 * client with a JSON serializer, and the same object receives the server's callbacks and forwards
 * them to an optional handler. ConnectAsync waits for the server's pipe to appear and then opens
 * the connection that the calls use. Each outgoing call gets its own 15-second timeout. Each
 * incoming callback is handed to the thread pool, so the handler does not hold up the pipe.
 * Disposing releases the pipe client.
 */
using PipeMethodCalls;
using PipeMethodCalls.NetJson;
using Elrinex.Desktop.Common.Rpc.Shared;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Elrinex.Desktop.Common.Rpc.Client
{
    public class RpcClient : IRpcClient
    {
        private readonly PipeClientWithCallback<IRpcApi, IRpcCallbackApi> _pipeClient;
        private readonly ILogger _logger;
        /// <summary>
        /// May be null; every callback then does nothing, because of the null-conditional call.
        /// </summary>
        private readonly IRpcCallbackApi? _callbackHandler;

        /// <summary>
        /// Applied separately to each outgoing call, not to the connection as a whole.
        /// </summary>
        private readonly TimeSpan _methodCallTimeout = TimeSpan.FromSeconds(15);

        public RpcClient(ILogger logger, IRpcCallbackApi? callbackHandler)
        {
            _logger = logger;
            _callbackHandler = callbackHandler;
            // The pipe name must match the one the server creates. The factory lambda hands this
            // instance to the library as the callback target, which is why this class carries the
            // callback methods itself.
            _pipeClient = new PipeClientWithCallback<IRpcApi, IRpcCallbackApi>(
                new NetJsonPipeSerializer(),
                @"\\.\pipe\ElrinexDesktopService-NC",
                () => this);
        }

        /// <summary>
        /// Polls for the pipe every 100 ms until it exists or connectionTimeout passes. With a
        /// 5-second timeout and no server running, about 50 polls run before
        /// ServerNamedPipeNotFoundException is thrown.
        /// </summary>
        public async Task ConnectAsync(TimeSpan connectionTimeout)
        {
            using var cts = new CancellationTokenSource(connectionTimeout);
            bool pipeExists = false;

            do
            {
                // Lists the pipe namespace and compares names case-insensitively, so no connection
                // attempt is made before the server has created its pipe.
                pipeExists = Directory.GetFiles(@"\\.\pipe\").Any(f => f.Equals(@"\\.\pipe\ElrinexDesktopService-NC", StringComparison.OrdinalIgnoreCase));
                if (pipeExists)
                {
                    // Uses the same token as the polling loop, so the connect only gets whatever
                    // part of the timeout the polling left over.
                    await _pipeClient.ConnectAsync(cts.Token).ConfigureAwait(false);
                    break;
                }

                // This delay does not take the token, so the loop can run past the timeout by up
                // to one 100 ms interval.
                await Task.Delay(TimeSpan.FromMilliseconds(100));
            }
            while (!pipeExists && !cts.IsCancellationRequested);

            // Only reached when the pipe never appeared; a timeout inside the connect call
            // surfaces from that call instead.
            if (!pipeExists)
                throw new ServerNamedPipeNotFoundException();
        }

        public async Task<string> SendToServerAsync(string message)
        {
            using var cts = new CancellationTokenSource(_methodCallTimeout);
            // The token source is disposed after the await, so its timeout covers only this one
            // call; the other call methods follow the same pattern.
            return await _pipeClient.InvokeAsync(rpc => rpc.SendToServerAsync(message), cts.Token).ConfigureAwait(false);
        }

        public async Task<ServiceState> GetServiceStateAsync()
        {
            using var cts = new CancellationTokenSource(_methodCallTimeout);
            return await _pipeClient.InvokeAsync(rpc => rpc.GetServiceStateAsync(), cts.Token).ConfigureAwait(false);
        }

        public async Task<Nothing> ResetServiceStatusAsync()
        {
            using var cts = new CancellationTokenSource(_methodCallTimeout);
            return await _pipeClient.InvokeAsync(rpc => rpc.ResetServiceStatusAsync(), cts.Token).ConfigureAwait(false);
        }

        // CALLBACK HANDLERS

        public void UpdateStarting(Version? version)
        {
            // Each callback is dispatched to the thread pool and not awaited. As a result the pipe
            // is not blocked by the handler, exceptions thrown by the handler go unobserved, and
            // callbacks fired close together may run out of order.
            Task.Run(() => _callbackHandler?.UpdateStarting(version));
        }

        public void UpdateStarted()
        {
            Task.Run(() => _callbackHandler?.UpdateStarted());
        }

        public void UpdateFailed(string errorMessage)
        {
            Task.Run(() => _callbackHandler?.UpdateFailed(errorMessage));
        }


        public void UpdateDownloadStarted(string fileName, long bytesToReceive)
        {
            Task.Run(() => _callbackHandler?.UpdateDownloadStarted(fileName, bytesToReceive));
        }

        public void UpdateDownloadProgress(double progressPercentage, long receivedBytesSize)
        {
            Task.Run(() => _callbackHandler?.UpdateDownloadProgress(progressPercentage, receivedBytesSize));
        }

        public void UpdateDownloadComplete(bool isCancelled, string errorMessage, DateTime downloadTime)
        {
            Task.Run(() => _callbackHandler?.UpdateDownloadComplete(isCancelled, errorMessage, downloadTime));
        }

        public async Task<Nothing> StartDownloadAsync(DownloadParams p)
        {
            using var cts = new CancellationTokenSource(_methodCallTimeout);
            return await _pipeClient.InvokeAsync(rpc => rpc.StartDownloadAsync(p), cts.Token).ConfigureAwait(false);
        }

        public async Task<Nothing> WriteActivationMechanismToRegistryAsync(string activationMechanism)
        {
            using var cts = new CancellationTokenSource(_methodCallTimeout);
            return await _pipeClient.InvokeAsync(rpc => rpc.WriteActivationMechanismToRegistryAsync(activationMechanism), cts.Token).ConfigureAwait(false);
        }

        public async Task<Nothing> ClearRestartFlag()
        {
            using var cts = new CancellationTokenSource(_methodCallTimeout);
            return await _pipeClient.InvokeAsync(rpc => rpc.ClearRestartFlag(), cts.Token).ConfigureAwait(false);
        }

        public async Task<Nothing> RestartMachineAsync()
        {
            using var cts = new CancellationTokenSource(_methodCallTimeout);
            return await _pipeClient.InvokeAsync(rpc => rpc.RestartMachineAsync(), cts.Token).ConfigureAwait(false);
        }

        public async Task<Nothing> StartInstallAsync()
        {
            using var cts = new CancellationTokenSource(_methodCallTimeout);
            return await _pipeClient.InvokeAsync(rpc => rpc.StartInstallAsync(), cts.Token).ConfigureAwait(false);
        }

        public async Task<Nothing> CommitInstallationProvisioningStageInfo(string rootPath, string data)
        {
            using var cts = new CancellationTokenSource(_methodCallTimeout);
            return await _pipeClient.InvokeAsync(rpc => rpc.CommitInstallationProvisioningStageInfo(rootPath, data), cts.Token).ConfigureAwait(false);
        }

        public async Task<Nothing> CleanupInstallationProvisioningStageInfo(string rootPath)
        {
            using var cts = new CancellationTokenSource(_methodCallTimeout);
            return await _pipeClient.InvokeAsync(rpc => rpc.CleanupInstallationProvisioningStageInfo(rootPath), cts.Token).ConfigureAwait(false);
        }

        public void MessageReceived(string message)
        {
            Task.Run(() => _callbackHandler?.MessageReceived(message));
        }

        #region IDisposable

        private bool _disposedValue;

        /// <summary>
        /// Standard dispose pattern: the flag makes repeated calls harmless, so the pipe client is
        /// disposed only once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _pipeClient.Dispose();
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
