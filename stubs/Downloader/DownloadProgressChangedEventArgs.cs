// Stand-in for the Downloader package (bezzad; not served by NuGet here): progress of a download.
namespace Downloader;

public class DownloadProgressChangedEventArgs(double progressPercentage, long receivedBytesSize) : EventArgs
{
    public double ProgressPercentage { get; } = progressPercentage;

    public long ReceivedBytesSize { get; } = receivedBytesSize;
}
