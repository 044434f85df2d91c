using System;

namespace Elrinex.Desktop.Common.Rpc.Shared
{
    /// <summary>
    /// Calls the service makes on the app over the named pipe.
    /// </summary>
    public interface IRpcCallbackApi
    {
        void UpdateStarting(Version? version);
        void MessageReceived(string message);
        void UpdateDownloadStarted(string fileName, long bytesToReceive);
        /// <summary>
        /// Sent repeatedly during a download; because RpcClient runs each on its own task, their
        /// order is not kept.
        /// </summary>
        void UpdateDownloadProgress(double progressPercentage, long receivedBytesSize);
        void UpdateDownloadComplete(bool isCancelled, string errorMessage, DateTime downloadTime);
        void UpdateFailed(string errorMessage);
        void UpdateStarted();
    }
}
