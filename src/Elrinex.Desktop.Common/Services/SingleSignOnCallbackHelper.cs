using System.IO.Pipes;
using System.Text;
using Serilog;

namespace Elrinex.Desktop.Common.Services;

/// <summary>
/// Hands the OIDC sign-in callback from the app instance the browser starts (through the callback protocol) to the
/// instance that began the sign-in. The two meet on a named pipe of this machine, per product, open to the current user only.
/// </summary>
public class SingleSignOnCallbackHelper
{
    /// <summary>
    /// The protocol is one line each way: the client sends the URI, and the server answers with
    /// this line only after a non-empty URI.
    /// </summary>
    private const string Acknowledgement = "OK";

    /// <summary>How long the signing-in instance waits for the callback (the user signs in in the browser meanwhile).</summary>
    private static readonly TimeSpan CallbackTimeout = TimeSpan.FromMinutes(5);

    /// <summary>How long the callback instance tries to reach the signing-in instance.</summary>
    private static readonly TimeSpan ClientTimeout = TimeSpan.FromSeconds(5);

    private static readonly object _serverLock = new();
    private static CancellationTokenSource? _runningServer;

    private readonly ILogger _logger;
    private readonly string _pipeName;

    public SingleSignOnCallbackHelper(ILogger logger, ProductType productType)
    {
        _logger = logger;
        // The product is part of the name, so sign-ins of different products never meet on one
        // pipe.
        _pipeName = $"Elrinex.SingleSignOnCallback.{productType}";
    }

    /// <summary>
    /// Waits for the callback instance to hand over the callback URI and returns it; returns an empty string when none
    /// arrives in time, or when a newer sign-in replaces this one.
    /// </summary>
    public async Task<string> RunServer()
    {
        // This source serves both the 5-minute timeout and the cancel from a newer sign-in. It is
        // disposed when the method ends, so the shared field must drop it first.
        using var cancellation = new CancellationTokenSource(CallbackTimeout);
        lock (_serverLock)
        {
            // a sign-in started again: the earlier one stops waiting
            _runningServer?.Cancel();
            _runningServer = cancellation;
        }

        try
        {
            // MaxAllowedServerInstances lets a newer RunServer open its instance while the
            // replaced one still exists. CurrentUserOnly limits both ends to the same user.
            await using var server = new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

            _logger.Information($"SingleSignOnCallbackHelper.RunServer() waiting for the callback on '{_pipeName}'");
            await server.WaitForConnectionAsync(cancellation.Token);

            // leaveOpen keeps the pipe's own using as the only owner. The writer emits no
            // byte-order mark, so the reply line is exactly the acknowledgement text.
            using var reader = new StreamReader(server, Encoding.UTF8, false, 1024, leaveOpen: true);
            await using var writer = new StreamWriter(server, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };

            // Null, from the client closing without writing, and an empty line both return an
            // empty string and send no acknowledgement.
            var callbackUri = await reader.ReadLineAsync(cancellation.Token);
            if (string.IsNullOrEmpty(callbackUri))
            {
                _logger.Warning("SingleSignOnCallbackHelper.RunServer() received an empty callback");
                return string.Empty;
            }

            await writer.WriteLineAsync(Acknowledgement);
            _logger.Information("SingleSignOnCallbackHelper.RunServer() callback received");
            return callbackUri;
        }
        catch (OperationCanceledException)
        {
            _logger.Warning("SingleSignOnCallbackHelper.RunServer() stopped waiting for the callback (timed out or replaced by a new sign-in)");
            return string.Empty;
        }
        catch (Exception e)
        {
            _logger.Error($"SingleSignOnCallbackHelper.RunServer() error {e.Message}");
            return string.Empty;
        }
        finally
        {
            lock (_serverLock)
            {
                // The field is cleared only while it still holds this call's source. A newer
                // sign-in that already took the field keeps it.
                if (_runningServer == cancellation)
                {
                    _runningServer = null;
                }
            }
        }
    }

    /// <summary>
    /// Hands the callback URI to the instance waiting in <see cref="RunServer"/>; true when it received it.
    /// </summary>
    public async Task<bool> RunClient(string callbackUri)
    {
        try
        {
            // One 5-second budget covers both connecting and waiting for the reply.
            using var cancellation = new CancellationTokenSource(ClientTimeout);
            await using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

            // This waits until a server instance exists. With no signing-in instance, the timeout
            // throws and false is returned.
            await client.ConnectAsync(cancellation.Token);

            using var reader = new StreamReader(client, Encoding.UTF8, false, 1024, leaveOpen: true);
            await using var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };

            await writer.WriteLineAsync(callbackUri);
            // The reply is null when the server closes without acknowledging, for example after an
            // empty line, and then the result is false.
            var reply = await reader.ReadLineAsync(cancellation.Token);

            var delivered = reply == Acknowledgement;
            _logger.Information($"SingleSignOnCallbackHelper.RunClient() callback {(delivered ? "delivered" : "not acknowledged")} on '{_pipeName}'");
            return delivered;
        }
        catch (Exception e)
        {
            _logger.Warning($"SingleSignOnCallbackHelper.RunClient() could not hand over the callback on '{_pipeName}': {e.Message}");
            return false;
        }
    }
}
