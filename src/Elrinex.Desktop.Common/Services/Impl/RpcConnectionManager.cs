/*
 * Holds a single RPC client to a local service, exposes its calls as async methods and relays the
 * service's callbacks as .NET events. Every public RPC method goes through RpcApiCallWrapperAsync.
 * The wrapper allows one call at a time with a one-slot semaphore and connects and pings a new
 * client when none exists. When a call throws, it drops the client and tries once more.
 * StartConnectionKeepAlive runs a background loop that sends "keepalive" through the same wrapper
 * every five minutes until StopConnectionKeepAlive or Dispose cancels the shared token. The
 * manager passes itself to the client factory, so service callbacks arrive here and are logged and
 * raised as events.
 */
using Elrinex.Desktop.Common.Models.Rpc;
using Elrinex.Desktop.Common.Rpc.Client;
using Elrinex.Desktop.Common.Rpc.Shared;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Elrinex.Desktop.Common.Services.Impl
{
    public class RpcConnectionManager : IRpcConnectionManager
    {
        /// <summary>
        /// Shared by the keep-alive loop, StopConnectionKeepAlive and Dispose. Once cancelled, a
        /// later StartConnectionKeepAlive gets a cancelled token, and its loop exits at once.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Gap between keep-alive sends. Each send can trigger a reconnect through the wrapper, so
        /// this is also the slowest reconnect pace when no other calls are made.
        /// </summary>
        private readonly TimeSpan _reconnectTimeSpan = TimeSpan.FromMinutes(5);
        private readonly ILogger _logger;
        private readonly IRpcClientFactory _rpcClientFactory;

        private bool _disposedValue;
        /// <summary>
        /// Null means no usable connection. Besides Dispose, it is set or cleared only inside the
        /// wrapper path while the semaphore is held.
        /// </summary>
        private IRpcClient _rpcClient;
        /// <summary>
        /// Not reentrant, so nothing running under it may call back into a wrapped public method.
        /// </summary>
        private SemaphoreSlim _semaphore = new(1, 1);

        public event EventHandler<RpcMessageReceivedEventArgs> RpcMessageReceived;
        public event EventHandler<UpdateStartingEventArgs> UpdateStartingReceived;
        public event EventHandler<UpdateFailedEventArgs> UpdateFailedReceived;
        public event EventHandler<EventArgs> UpdateStartedReceived;
        public event EventHandler<UpdateDownloadStartedEventArgs> UpdateDownloadStartedReceived;
        public event EventHandler<UpdateDownloadProgressEventArgs> UpdateDownloadProgressReceived;
        public event EventHandler<UpdateDownloadCompleteEventArgs> UpdateDownloadCompleteReceived;

        public RpcConnectionManager(ILogger logger, IRpcClientFactory rpcClientFactory)
        {
            _logger = logger;
            _rpcClientFactory = rpcClientFactory;
        }

        // API

        public void StartConnectionKeepAlive()
        {
            // Fire-and-forget: the loop's task is not awaited, and calling this twice runs two
            // loops that both queue on the semaphore.
            _ = Task.Run(async () => await InternalKeepClientConnectedAsync(_cts.Token).ConfigureAwait(false));
        }

        public void StopConnectionKeepAlive()
        {
            _cts.Cancel();
        }

        // Internal

        private async Task<bool> PingBackendAsync(IRpcClient rpcClient, CancellationToken cancellationToken)
        {
            try
            {
                _logger.Information("RpcConnectionManager::PING");
                await rpcClient.SendToServerAsync("dummy").ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Information("RpcConnectionManager::PingBackendAsync unable to ping / exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns a connected client or null, never an exception. A timeout after five seconds
        /// surfaces as OperationCanceledException, and a partly created client is disposed before
        /// returning null.
        /// </summary>
        private async Task<IRpcClient> CreateAndConnectAsync()
        {
            IRpcClient rpcClient = null;
            try
            {
                _logger.Information("RpcConnectionManager::CreateAndConnectAsync calling ConnectAsync");
                rpcClient = _rpcClientFactory.Create(this);
                await rpcClient.ConnectAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                return rpcClient;
            }
            catch (OperationCanceledException)
            {
                _logger.Information("RpcConnectionManager::CreateAndConnectAsync ConnectAsync timed out.  Service may be down.");
            }
            catch (ServerNamedPipeNotFoundException)
            {
                _logger.Information("RpcConnectionManager::CreateAndConnectAsync ConnectAsync named pipe not found.  Service is down.");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "RpcConnectionManager::CreateAndConnectAsync ConnectAsync failed. ex: " + ex.Message);
            }

            rpcClient?.Dispose();
            return null;
        }

        /// <summary>
        /// On return, _rpcClient is either a client that has just answered a ping or null. Errors
        /// are logged and swallowed, so callers must check _rpcClient afterward.
        /// </summary>
        private async Task EnsureConnectedAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (_rpcClient == null || !(await PingBackendAsync(_rpcClient, cancellationToken).ConfigureAwait(false)))
                {
                    _rpcClient?.Dispose();
                    _rpcClient = null;

                    _logger.Information("RpcConnectionManager::EnsureConnectedAsync creating a new RpcClient");
                    IRpcClient rpcClient = await CreateAndConnectAsync().ConfigureAwait(false);

                    // A freshly connected client must also pass a ping before it is kept;
                    // otherwise it is disposed and the next call retries.
                    if (rpcClient != null && await PingBackendAsync(rpcClient, cancellationToken).ConfigureAwait(false))
                    {
                        _rpcClient = rpcClient;

                        return;
                    }
                    else
                    {
                        _logger.Warning("RpcConnectionManager::EnsureConnectedAsync unable to connect and ping the service.  Will retry.");

                        rpcClient?.Dispose();
                        _rpcClient = null;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Information("RpcConnectionManager::EnsureConnectedAsync exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Send failures are logged and do not stop the loop. Cancellation makes Task.Delay throw
        /// TaskCanceledException, which ends the loop and its task.
        /// </summary>
        private async Task InternalKeepClientConnectedAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await SendToServerAsync("keepalive");
                }
                catch (Exception ex)
                {
                    _logger.Warning("RpcConnectionManager::InternalKeepClientConnectedAsync keep-alive failed. Will retry. ex: " + ex.Message);
                }

                await Task.Delay(_reconnectTimeSpan, cancellationToken).ConfigureAwait(false);
            }
        }

        #region RPC Callback API Implementation
        /// <summary>
        /// Invoked by the client built with this manager as its callback target; handlers run
        /// synchronously on the calling thread.
        /// </summary>
        public void MessageReceived(string message)
        {
            _logger.Information("RpcConnectionManager::MessageReceived(): " + message);
            RpcMessageReceived?.Invoke(this, new RpcMessageReceivedEventArgs(message));
        }
        #endregion

        #region IDisposable Support
        /// <summary>
        /// Cancels the keep-alive loop before disposing the token source and semaphore, and the
        /// flag makes repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _cts.Cancel();
                    _cts.Dispose();
                    _semaphore.Dispose();
                    _rpcClient?.Dispose();
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region RPC Client API

        /// <summary>
        /// Trace with retryCount 2. On the first pass, 2 &gt; 0 leaves 1 and connects if needed. If
        /// the call throws, the client is dropped. On the second pass, 1 &gt; 0 leaves 0, and it
        /// reconnects and calls again. Then 0 &gt; 0 fails and the method throws. So the inner call
        /// runs at most twice, and a call that failed after reaching the service can run twice.
        /// </summary>
        private async Task<TResult> RpcApiCallWrapperAsync<TResult>(Func<Task<TResult>> innerFunctionAsync)
        {
            string methodName = innerFunctionAsync.Method.Name;
            _logger.Debug("RpcConnectionManager::RpcApiCallWrapperAsync '" + methodName + "' being called");

            // The wait cannot be cancelled, so StopConnectionKeepAlive does not abort a call that
            // is queued or in progress.
            await _semaphore.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                int retryCount = 2;  // at most, we should get here twice - once if we have stale client and once for the client connect.

                while (retryCount-- > 0)
                {
                    if (_rpcClient == null)
                    {
                        await EnsureConnectedAsync(CancellationToken.None).ConfigureAwait(false);
                    }

                    try
                    {
                        // If connecting failed, this pass is skipped silently and counts as one of
                        // the two attempts.
                        if (_rpcClient != null)
                        {
                            var result = await innerFunctionAsync().ConfigureAwait(false);
                            _logger.Debug("RpcConnectionManager::RpcApiCallWrapperAsync '" + methodName + "' end");
                            return result;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning($"RpcConnectionManager::{methodName} failed. Error: {ex.Message} RetryCount:{retryCount}");

                        // Dropping the client here makes the next pass reconnect instead of
                        // reusing a possibly broken pipe.
                        _rpcClient?.Dispose();
                        _rpcClient = null;
                    }
                }
            }
            finally
            {
                _semaphore.Release();
            }

            // Reached only when both passes ended without a result.
            throw new InvalidOperationException("RpcConnectionManager::" + methodName + " couldn't send and couldn't connect");
        }

        public async Task<string> SendToServerAsync(string message)
        {
            // The lambda reads _rpcClient when the wrapper invokes it, so it uses whichever client
            // the wrapper has just connected.
            return await RpcApiCallWrapperAsync(async () => await _rpcClient.SendToServerAsync(message)).ConfigureAwait(false);
        }

        public async Task<ServiceState> GetServiceStateAsync()
        {
            return await RpcApiCallWrapperAsync(async () => await _rpcClient.GetServiceStateAsync()).ConfigureAwait(false);
        }

        public async Task<Nothing> ResetServiceStatusAsync()
        {
            return await RpcApiCallWrapperAsync(async () => await _rpcClient.ResetServiceStatusAsync()).ConfigureAwait(false);
        }

        public async Task<Nothing> StartDownloadAsync(DownloadParams p)
        {
            return await RpcApiCallWrapperAsync(async () => await _rpcClient.StartDownloadAsync(p)).ConfigureAwait(false);
        }

        public async Task<Nothing> WriteActivationMechanismToRegistryAsync(string activationMechanism)
        {
            return await RpcApiCallWrapperAsync(async () => await _rpcClient.WriteActivationMechanismToRegistryAsync(activationMechanism)).ConfigureAwait(false);
        }

        public async Task<Nothing> ClearRestartFlag()
        {
            return await RpcApiCallWrapperAsync(async () => await _rpcClient.ClearRestartFlag()).ConfigureAwait(false);
        }

        public async Task<Nothing> RestartMachineAsync()
        {
            return await RpcApiCallWrapperAsync(async () => await _rpcClient.RestartMachineAsync()).ConfigureAwait(false);
        }

        public async Task<Nothing> StartInstallAsync()
        {
            return await RpcApiCallWrapperAsync(async () => await _rpcClient.StartInstallAsync()).ConfigureAwait(false);
        }

        public async Task<Nothing> CommitInstallationProvisioningStageInfo(string rootPath, string data)
        {
            return await RpcApiCallWrapperAsync(async () => await _rpcClient.CommitInstallationProvisioningStageInfo(rootPath, data)).ConfigureAwait(false);
        }
        public async Task<Nothing> CleanupInstallationProvisioningStageInfo(string rootPath)
        {
            return await RpcApiCallWrapperAsync(async () => await _rpcClient.CleanupInstallationProvisioningStageInfo(rootPath)).ConfigureAwait(false);
        }
        #endregion

        #region Service-side Callback API
        /// <summary>
        /// Service-side callback: it logs the version and raises UpdateStartingReceived; without
        /// subscribers it only logs.
        /// </summary>
        public void UpdateStarting(Version version)
        {
            _logger.Information($"RpcConnectionManager::UpdateStarting(): {version}");
            UpdateStartingReceived?.Invoke(this, new UpdateStartingEventArgs(version));
        }

        public void UpdateFailed(string errorMessage)
        {
            _logger.Information("RpcConnectionManager::UpdateFailed(): " + errorMessage);
            UpdateFailedReceived?.Invoke(this, new UpdateFailedEventArgs(errorMessage));
        }

        public void UpdateStarted()
        {
            _logger.Information("RpcConnectionManager::UpdateStarted()");
            UpdateStartedReceived?.Invoke(this, EventArgs.Empty);
        }

        public void UpdateDownloadStarted(string fileName, long bytesToReceive)
        {
            _logger.Information($"RpcConnectionManager::UpdateDownloadStarted(): {fileName} bytesToReceive: {bytesToReceive}");
            UpdateDownloadStartedReceived?.Invoke(this, new UpdateDownloadStartedEventArgs(fileName, bytesToReceive));
        }

        public void UpdateDownloadProgress(double progressPercentage, long receivedBytesSize)
        {
            // The "0.##" format trims trailing zeros, so 42.5 logs as "42.5%" and 33.333 as
            // "33.33%".
            _logger.Information($"RpcConnectionManager::UpdateDownloadProgress(): {progressPercentage:0.##}% bytes: {receivedBytesSize}");
            UpdateDownloadProgressReceived?.Invoke(this, new UpdateDownloadProgressEventArgs(progressPercentage, receivedBytesSize));
        }

        /// <summary>
        /// The error message and cancel flag are passed through unchanged for handlers to
        /// interpret.
        /// </summary>
        public void UpdateDownloadComplete(bool isCancelled, string errorMessage, DateTime downloadTime)
        {
            _logger.Information("RpcConnectionManager::UpdateDownloadComplete()");
            UpdateDownloadCompleteReceived?.Invoke(this, new UpdateDownloadCompleteEventArgs(isCancelled, errorMessage, downloadTime));
        }
        #endregion
    }
}
