using Downloader;
using Elrinex.Desktop.Common.Helpers;
using Serilog;
using System.ComponentModel;
using System.Net;
using DownloadProgressChangedEventArgs = Downloader.DownloadProgressChangedEventArgs;

namespace Elrinex.Desktop.Service.Services.Impl;

/// <summary>
/// Wraps a DownloadService with a bandwidth cap and forwards its events. It gives one extra attempt
/// when a proxy applies to the address.
/// </summary>
internal class FileDownloader
{
    private readonly ILogger _logger;
    private readonly DownloadConfiguration _config;

    private WebException? _lastError;
    /// <summary>
    /// Attempts left, counted down to zero by DownloadFileTaskAsync. It starts at one and becomes
    /// two when GetProxyEx returns a proxy.
    /// </summary>
    private uint _retryCount = 1;

    public FileDownloader(long maximumBytesPerSecond, ILogger logger)
    {
        _logger = logger;
        _config = new DownloadConfiguration
        {
            MaximumBytesPerSecond = maximumBytesPerSecond
        };
    }

    public event System.EventHandler<AsyncCompletedEventArgs>? DownloadFileCompleted;
    
    public event System.EventHandler<DownloadProgressChangedEventArgs>? DownloadProgressChanged;

    public event System.EventHandler<DownloadProgressChangedEventArgs>? ChunkDownloadProgressChanged;

    public event System.EventHandler<DownloadStartedEventArgs>? DownloadStarted;

    public async Task DownloadFileTaskAsync(string address, string fileName, CancellationToken cancellationToken = default)
    {
        var proxy = HttpProxyConfig.GetProxyEx(address, _logger);
        // A proxy earns a second attempt, so a failed try can be repeated with the proxy fetched
        // again.
        if (proxy is not null)
        {
            _retryCount += 1;
        }

        while (_retryCount > 0)
        {
            try
            {
                // need to instantiate per call, cannot be reused (at least not easily)
                using var downloader = new DownloadService(_config);

                // Provide any information about chunker downloader.
                // Let's say extract the filename from the received data
                // instead of requested URL (in case if they are different)
                downloader.DownloadStarted += OnDownloadStarted;
                // Provide any information about the chunk downloads,
                // like progress percentage per chunk, speed per chunk, etc.
                downloader.ChunkDownloadProgressChanged += OnChunkDownloadProgressChanged;
                // Provide any information about download progress.
                // like progress percentage of sum of chunks, total speed, average speed, etc.
                downloader.DownloadProgressChanged += OnDownloadProgressChanged;
                // Download completed event that can include occurred errors or
                // cancelled state. Please remember always call downloadService.Dispose() after download.
                downloader.DownloadFileCompleted += OnDownloadFileCompleted;

                // await without configureAwait
                await downloader.DownloadFileTaskAsync(address, fileName, cancellationToken);
                // Only OnDownloadFileCompleted sets _lastError, and only for a web error on a
                // non-final attempt whose completion event it held back.
                if (_lastError == null)
                {
                    return;
                }

                if (proxy != null)
                {
                    // Every per-attempt DownloadService is built from the shared _config, so the
                    // next attempt picks this proxy up.
                    _config.RequestConfiguration.Proxy = HttpProxyConfig.GetProxyEx(address, _logger);
                }
            }
            catch (Exception e)
            {
                _logger.Error($"DownloadFileTaskAsync failed in attempt {_retryCount+1} with {e.Message}");
                if (_retryCount == 1)
                {
                    // the last attempt: report the failure as the attempts' completion does
                    DownloadFileCompleted?.Invoke(this, new AsyncCompletedEventArgs(e, cancellationToken.IsCancellationRequested, null));
                }
            }

            _retryCount -= 1;
        }
    }

    private void OnDownloadStarted(object? sender, DownloadStartedEventArgs e)
    {
        DownloadStarted?.Invoke(this, e);
    }

    private void OnChunkDownloadProgressChanged(object? sender, DownloadProgressChangedEventArgs e)
    {
        ChunkDownloadProgressChanged?.Invoke(this, e);
    }

    private void OnDownloadProgressChanged(object? sender, DownloadProgressChangedEventArgs e)
    {
        DownloadProgressChanged?.Invoke(this, e);
    }

    private void OnDownloadFileCompleted(object? sender, AsyncCompletedEventArgs e)
    {
        // for each completed attempt, check if there was a web error and retry with different proxy options, but only if we can do so
        var webErr = e.Error as WebException;
        // Detach from this attempt's service, since each attempt builds a new one and a finished
        // one should raise nothing more here.
        if (sender is DownloadService dlService)
        {
            dlService.DownloadStarted -= OnDownloadStarted;
            dlService.ChunkDownloadProgressChanged -= OnChunkDownloadProgressChanged;
            dlService.DownloadProgressChanged -= OnDownloadProgressChanged;
            dlService.DownloadFileCompleted -= OnDownloadFileCompleted;
        }
        
        // On a web error with attempts left, keep the error and skip the completion event, so
        // subscribers see only the final outcome.
        if (webErr is not null && _retryCount != 1)
        {
            _lastError = webErr;
            return;
        }

        DownloadFileCompleted?.Invoke(this, e);
    }
}
