// Stand-in for the Downloader package (bezzad; not served by NuGet here): raised once the server
// has answered and the file is about to be received.
namespace Downloader;

public class DownloadStartedEventArgs(string fileName, long totalBytesToReceive) : EventArgs
{
    public string FileName { get; } = fileName;

    public long TotalBytesToReceive { get; } = totalBytesToReceive;
}
