// Stand-in for the Downloader package (bezzad; not served by NuGet here): the HTTP request
// settings of a download.
using System.Net;

namespace Downloader;

public class RequestConfiguration
{
    /// <summary>Proxy for the download request; null leaves HttpClient's default (system) proxy.</summary>
    public IWebProxy? Proxy { get; set; }
}
