/*
 * Combined RPC contract. It inherits the call and callback APIs and adds start and stop control
 * for keeping the connection alive. It raises events for incoming RPC messages and for each stage
 * of an update: starting, started, failed, download start, download progress and download
 * completion.
 */
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.Rpc;
using Elrinex.Desktop.Common.Rpc.Shared;
using System;
using System.IO.Pipes;

namespace Elrinex.Desktop.Common.Services
{
    public interface IRpcConnectionManager : IRpcApi, IRpcCallbackApi, IDisposable
    {
        void StartConnectionKeepAlive();
        void StopConnectionKeepAlive();
        event EventHandler<RpcMessageReceivedEventArgs> RpcMessageReceived;
        event EventHandler<UpdateStartingEventArgs> UpdateStartingReceived;
        event EventHandler<EventArgs> UpdateStartedReceived;
        event EventHandler<UpdateFailedEventArgs> UpdateFailedReceived;
        event EventHandler<UpdateDownloadStartedEventArgs> UpdateDownloadStartedReceived;
        event EventHandler<UpdateDownloadProgressEventArgs> UpdateDownloadProgressReceived;
        event EventHandler<UpdateDownloadCompleteEventArgs> UpdateDownloadCompleteReceived;
    }
}
