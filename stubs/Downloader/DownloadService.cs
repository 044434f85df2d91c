// Stand-in for the Downloader package (bezzad; not served by NuGet here): downloads one file over
// HTTP with HttpClient as a single stream (no splitting into parallel chunks), through the
// configured proxy and within the configured bytes-per-second limit, raising the started,
// progress and completed events. The outcome (done, failed, cancelled) is reported by
// DownloadFileCompleted, not thrown; HTTP and connection failures come as WebException, which is
// what the callers test for before retrying with other proxy settings.
using System.ComponentModel;
using System.Diagnostics;
using System.Net;

namespace Downloader;

public class DownloadService : IDisposable
{
    private const int BufferSize = 81920;

    private readonly DownloadConfiguration _configuration;
    private readonly HttpClient _httpClient;

    public DownloadService(DownloadConfiguration configuration)
    {
        _configuration = configuration;

        var handler = new HttpClientHandler();
        if (configuration.RequestConfiguration.Proxy != null)
        {
            handler.Proxy = configuration.RequestConfiguration.Proxy;
            handler.UseProxy = true;
        }

        _httpClient = new HttpClient(handler);
    }

    public event EventHandler<DownloadStartedEventArgs>? DownloadStarted;

    public event EventHandler<DownloadProgressChangedEventArgs>? ChunkDownloadProgressChanged;

    public event EventHandler<DownloadProgressChangedEventArgs>? DownloadProgressChanged;

    public event EventHandler<AsyncCompletedEventArgs>? DownloadFileCompleted;

    public async Task DownloadFileTaskAsync(string address, string fileName, CancellationToken cancellationToken = default)
    {
        Exception? error = null;
        var cancelled = false;
        try
        {
            using var response = await _httpClient.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var totalBytes = response.Content.Headers.ContentLength ?? 0;
            DownloadStarted?.Invoke(this, new DownloadStartedEventArgs(fileName, totalBytes));

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var target = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);

            var maxBytesPerSecond = _configuration.MaximumBytesPerSecond;
            var buffer = new byte[maxBytesPerSecond > 0 ? Math.Min(BufferSize, maxBytesPerSecond) : BufferSize];
            var stopwatch = Stopwatch.StartNew();
            long receivedBytes = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                receivedBytes += read;

                var progress = new DownloadProgressChangedEventArgs(
                    totalBytes > 0 ? receivedBytes * 100.0 / totalBytes : 0, receivedBytes);
                ChunkDownloadProgressChanged?.Invoke(this, progress);
                DownloadProgressChanged?.Invoke(this, progress);

                if (maxBytesPerSecond > 0)
                {
                    // hold the average rate at the limit: wait until the bytes received so far are due
                    var wait = TimeSpan.FromSeconds((double)receivedBytes / maxBytesPerSecond) - stopwatch.Elapsed;
                    if (wait > TimeSpan.Zero)
                    {
                        await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            cancelled = true;
        }
        catch (HttpRequestException e)
        {
            error = new WebException(e.Message, e,
                e.StatusCode is null ? WebExceptionStatus.ConnectFailure : WebExceptionStatus.ProtocolError, null);
        }
        catch (HttpIOException e)
        {
            error = new WebException(e.Message, e, WebExceptionStatus.ReceiveFailure, null);
        }
        catch (TaskCanceledException e)
        {
            // HttpClient's own timeout, not the caller's cancellation
            error = new WebException(e.Message, e, WebExceptionStatus.Timeout, null);
        }
        catch (Exception e)
        {
            error = e;
        }

        DownloadFileCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, cancelled, null));
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
