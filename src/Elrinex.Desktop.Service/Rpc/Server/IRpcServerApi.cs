/*
 * Lists the notifications the service can send over an RPC connection: a plain message, update
 * download start, progress and completion, then auto-update starting, failure and start.
 */
namespace Elrinex.Desktop.Service.Rpc.Server;

public interface IRpcServerApi
{
    Task SendMessageToClientAsync(string message);

    Task NotifyUpdateDownloadStartedAsync(string fileName, long bytesToReceive);

    Task NotifyUpdateDownloadProgressAsync(double progressPercentage, long receivedBytesSize);

    Task NotifyUpdateDownloadCompleteAsync(bool isCancelled, string errorMessage, DateTime downloadTime);

    Task NotifyAutoUpdateStartingAsync(Version version);

    Task NotifyAutoUpdateFailedAsync(string errorMessage);

    Task NotifyAutoUpdateStartedAsync();
}
