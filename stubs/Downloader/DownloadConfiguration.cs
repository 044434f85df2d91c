// Stand-in for the Downloader package (bezzad; not served by NuGet here): the settings a
// DownloadService is built with.
namespace Downloader;

public class DownloadConfiguration
{
    /// <summary>Download speed limit in bytes per second; 0 or less means no limit.</summary>
    public long MaximumBytesPerSecond { get; set; }

    public RequestConfiguration RequestConfiguration { get; } = new();
}
