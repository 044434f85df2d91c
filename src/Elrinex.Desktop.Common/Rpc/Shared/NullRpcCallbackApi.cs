/*
 * Implements the callback methods as no-ops, so a caller can pass a handler that ignores server
 * notifications.
 */
using System;

namespace Elrinex.Desktop.Common.Rpc.Shared
{
    public class NullRpcCallbackApi : IRpcCallbackApi
    {
        public void UpdateStarting(Version? version) { }
        public void MessageReceived(string message) { }

        public void UpdateDownloadStarted(string fileName, long bytesToReceive) { }
        public void UpdateDownloadProgress(double progressPercentage, long receivedBytesSize) { }

        public void UpdateDownloadComplete(bool isCancelled, string errorMessage, DateTime downloadTime) { }

        public void UpdateFailed(string errorMessage) { }
        public void UpdateStarted() { }
    }
}
