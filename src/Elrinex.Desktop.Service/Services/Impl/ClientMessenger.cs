/*
 * Keeps a set of live RPC client connections and broadcasts free-text messages and update
 * notifications to every connection in it. Callers register and drop connections through
 * AddConnection and RemoveConnection. Each broadcast method walks the current keys and awaits one
 * client after another. When a client fails, its exception message is logged and the loop goes on,
 * so one broken pipe doesn't stop the rest from being told.
 */
using System.Collections.Concurrent;
using Elrinex.Desktop.Service.Rpc.Server;
using Serilog;

namespace Elrinex.Desktop.Service.Services.Impl;

public class ClientMessenger(ILogger logger) : IClientMessenger, IRpcServerApi
{
    private readonly ILogger _logger = logger;

    /// <summary>
    /// The dictionary serves as a thread-safe set: only the keys matter, and the stored value is
    /// always true. Adding a connection that is already present leaves it as it is, and removing
    /// one that is absent does nothing.
    /// </summary>
    private ConcurrentDictionary<IRpcServerConnection, bool> _connections = new ConcurrentDictionary<IRpcServerConnection, bool>();

    public void AddConnection(IRpcServerConnection connection)
    {
        _connections.TryAdd(connection, true);
    }

    public void RemoveConnection(IRpcServerConnection connection)
    {
        _connections.TryRemove(connection, out bool _);
    }

    /// <summary>
    /// Counts the registered entries; it doesn't check whether their pipes are still open.
    /// </summary>
    public int GetNumConnectedClients()
    {
        return _connections.Count;
    }

    #region IClientMessenger implementation
    public async Task SendMessageToClientAsync(string message)
    {
        // Keys returns a snapshot, so connections added or removed while a send is awaited don't
        // disturb the loop. A connection removed mid-broadcast may still be sent to.
        foreach (var conn in _connections.Keys)
        {
            try
            {
                await conn.SendMessageToClientAsync(message);
            }
            catch (Exception e)
            {
                // Only the message is logged. The exception is swallowed here so that the next
                // connection still gets the message.
                _logger.Error("SendMessageToClientAsync failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Each notification below follows the same pattern: it sends to each connection in turn, logs
    /// a failure under the method's name and moves on to the next.
    /// </summary>
    public async Task NotifyAutoUpdateStartingAsync(Version version)
    {
        foreach (var conn in _connections.Keys)
        {
            try
            {
                await conn.NotifyAutoUpdateStartingAsync(version);
            }
            catch (Exception e)
            {
                _logger.Error("NotifyAutoUpdateStartingAsync failed: " + e.Message);
            }
        }
    }

    public async Task NotifyAutoUpdateStartedAsync()
    {
        foreach (var conn in _connections.Keys)
        {
            try
            {
                await conn.NotifyAutoUpdateStartedAsync();
            }
            catch (Exception e)
            {
                _logger.Error("NotifyAutoUpdateStartedAsync failed: " + e.Message);
            }
        }
    }

    public async Task NotifyAutoUpdateFailedAsync(string errorMessage)
    {
        foreach (var conn in _connections.Keys)
        {
            try
            {
                await conn.NotifyAutoUpdateFailedAsync(errorMessage);
            }
            catch (Exception e)
            {
                _logger.Error("NotifyAutoUpdateFailedAsync failed: " + e.Message);
            }
        }
    }

    public async Task NotifyUpdateDownloadStartedAsync(string fileName, long bytesToReceive)
    {
        foreach (var conn in _connections.Keys)
        {
            try
            {
                await conn.NotifyUpdateDownloadStartedAsync(fileName, bytesToReceive);
            }
            catch (Exception e)
            {
                _logger.Error("NotifyUpdateDownloadStartedAsync failed: " + e.Message);
            }
        }
    }

    public async Task NotifyUpdateDownloadProgressAsync(double progressPercentage, long receivedBytesSize)
    {
        foreach (var conn in _connections.Keys)
        {
            try
            {
                await conn.NotifyUpdateDownloadProgressAsync(progressPercentage, receivedBytesSize);
            }
            catch (Exception e)
            {
                _logger.Error("NotifyUpdateDownloadProgressAsync failed: " + e.Message);
            }
        }
    }

    public async Task NotifyUpdateDownloadCompleteAsync(bool isCancelled, string errorMessage, DateTime downloadTime)
    {
        foreach (var conn in _connections.Keys)
        {
            try
            {
                await conn.NotifyUpdateDownloadCompleteAsync(isCancelled, errorMessage, downloadTime);
            }
            catch (Exception e)
            {
                _logger.Error("NotifyUpdateDownloadCompleteAsync failed: " + e.Message);
            }
        }
    }

    #endregion
}
