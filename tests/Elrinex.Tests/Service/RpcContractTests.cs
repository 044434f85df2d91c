/*
 * Sets up both ends of the RPC link before each test. Service side: a ClientMessenger, then an
 * AutoUpdateManager whose paths all sit under a temp directory, then an RpcServerConnection. Next,
 * the pipe's server end starts waiting. App side: the client factory, the connection manager, and
 * an AutoUpdateClient that forwards pushes to _appMessenger. Only after the client connects and
 * the server accepts is the connection given its pipe server and registered with the messenger, so
 * pushes can flow back. The tests then call through _client and watch _appMessenger for the
 * resulting messages.
 */
using System.IO.Pipes;
using System.Reflection;
using CommunityToolkit.Mvvm.Messaging;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Rpc.Client;
using Elrinex.Desktop.Common.Rpc.Shared;
using Elrinex.Desktop.Common.Services.Impl;
using Elrinex.Desktop.Service.Rpc.Server;
using Elrinex.Desktop.Service.Services;
using Elrinex.Desktop.Service.Services.Impl;
using PipeMethodCalls;
using PipeMethodCalls.NetJson;
using Serilog;

namespace Elrinex.Tests.Service;

/// <summary>
/// The service's RPC contract over a real named pipe: RpcServerConnection handles the app's calls as RpcServerListener
/// hands it; the app's end is the common library's RpcClient made for RpcConnectionManager as the manager makes it, with AutoUpdateClient
/// turning the service's pushes into the app's messages. The listener's pipe ACL and the client's pipe listing are
/// Windows-only, so the test opens the pipe plainly and connects the client's pipe directly.
/// </summary>
public class RpcContractTests : IAsyncLifetime
{
    private const string PipeName = @"\\.\pipe\ElrinexDesktopService-NC";
    private readonly ILogger _logger = new LoggerConfiguration().CreateLogger();
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "elrinex-service-" + Guid.NewGuid());
    private readonly StrongReferenceMessenger _appMessenger = new();
    private ClientMessenger _messenger = null!;
    private RpcServerConnection _connection = null!;
    private IRpcClient _client = null!;

    public async Task InitializeAsync()
    {
        _messenger = new ClientMessenger(_logger);
        var manager = new AutoUpdateManager(_logger, new TempServiceSettings(_dataDir), _messenger, new ProcessFactory(), new NullTelemetryService());
        var connection = _connection = new RpcServerConnectionFactory(_logger, manager).Create();
        // The server end of the pipe must exist before the client's ConnectAsync, or the client
        // has nothing to connect to.
        var stream = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The handler factory returns the same connection for every call, so all of the app's
        // calls land on it.
        var server = new PipeServerWithCallback<IRpcCallbackApi, IRpcApi>(new NetJsonPipeSerializer(), stream, () => connection);
        // Started here and awaited only after the client connects, so the server is already
        // waiting when the client dials in.
        var accepted = server.WaitForConnectionAsync();

        var rpcClientFactory = new RpcClientFactory(_logger);
        var connectionManager = new RpcConnectionManager(_logger, rpcClientFactory);
        _ = new AutoUpdateClient(_logger, connectionManager, _appMessenger);
        _client = rpcClientFactory.Create(connectionManager);
        // Depends on RpcClient keeping a private field named _pipeClient. If it is renamed,
        // GetField returns null and this line throws a NullReferenceException.
        var pipeClient = (PipeClientWithCallback<IRpcApi, IRpcCallbackApi>)typeof(RpcClient)
            .GetField("_pipeClient", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_client)!;
        await pipeClient.ConnectAsync();
        await accepted;
        // Attached only after the pipe is accepted. The connection then registers with the
        // messenger that the tests' Notify calls go through.
        connection.SetPipeServer(server);
        _messenger.AddConnection(connection);
    }

    public Task DisposeAsync()
    {
        _client.Dispose();
        _connection.Dispose();
        if (Directory.Exists(_dataDir))
        {
            Directory.Delete(_dataDir, true);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Subscribes for the next message of type T. It must be called before the action that causes
    /// the message, since the messenger does not replay earlier ones. The source is its own
    /// recipient, so several waits can be pending at once. TrySetResult keeps only the first
    /// message, and WaitAsync fails with a TimeoutException after 10 seconds.
    /// </summary>
    private Task<T> NextAppMessage<T>() where T : class
    {
        var received = new TaskCompletionSource<T>();
        _appMessenger.Register<T>(received, (_, message) => received.TrySetResult(message));
        return received.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Calls_reach_the_update_manager_and_update_pushes_become_the_apps_messages()
    {
        Assert.Equal("Hello response from server: ping", await _client.SendToServerAsync("ping"));
        // A freshly built manager reports the None state.
        Assert.Equal(ServiceState.None, await _client.GetServiceStateAsync());
        // Both waits are registered before the pushes below, so neither message can be missed.
        var downloaded = NextAppMessage<UpdateDownloadCompleteMessage>();
        var started = NextAppMessage<UpdateStartedMessage>();
        var downloadTime = new DateTime(2026, 1, 2, 3, 4, 5);

        await _messenger.NotifyUpdateDownloadCompleteAsync(false, string.Empty, downloadTime);
        await _messenger.NotifyAutoUpdateStartedAsync();

        // Relies on the message's equality comparing the flag, the text and the time.
        Assert.Equal(new UpdateDownloadCompleteMessage(false, string.Empty, downloadTime), await downloaded);
        await started;
    }

    [Fact]
    public async Task A_download_from_outside_the_update_domain_is_refused_and_a_failed_one_does_not_stay_downloading()
    {
        // The loopback server stands in for a host outside the update domain.
        using var server = new LocalHttpServer((_, _) => (200, "installer"));

        await _client.StartDownloadAsync(new DownloadParams { Version = "2.0.0", DownloadUrl = server.BaseUrl + "Elrinex.msi", WithinScheduledPeriod = true });

        // an accepted download would have made a fresh downloads folder by now
        Assert.Equal(ServiceState.None, await _client.GetServiceStateAsync());
        Assert.False(Directory.Exists(Path.Combine(_dataDir, "downloads")));

        // Subscribes before the second start, whose failure arrives as a pushed message.
        var failed = NextAppMessage<UpdateDownloadCompleteMessage>();
        // This URL passes the domain check but cannot be fetched. The download therefore ends with
        // a non-empty error message and the state falls back to None.
        await _client.StartDownloadAsync(new DownloadParams { Version = "2.0.0", DownloadUrl = "https://updates.elrinex.example/Elrinex.msi", WithinScheduledPeriod = true });

        Assert.NotEmpty((await failed).ErrorMessage);
        Assert.Equal(ServiceState.None, await _client.GetServiceStateAsync());
    }

    [Fact]
    public async Task An_install_request_without_a_finished_download_is_refused_with_its_reason()
    {
        var failed = NextAppMessage<UpdateFailedMessage>();

        await _client.StartInstallAsync();

        // The refusal text names the current state, here None.
        Assert.Equal("wrong serviceState: 'None'", (await failed).ErrorText);
        Assert.Equal(ServiceState.None, await _client.GetServiceStateAsync());
    }

    /// <summary>
    /// Every path here is built from dataDir, so DisposeAsync removes whatever the manager writes.
    /// </summary>
    private sealed class TempServiceSettings(string dataDir) : IServiceSettings
    {
        public bool IsAutoUpdateEnabled => true;
        public string AppRootPath => AppContext.BaseDirectory;
        public string DesktopUpdateTempDirectory => Path.Combine(dataDir, DesktopUpdateFolderName);
        public string DesktopUpdateFolderName => "DesktopUpdate";
        public string DesktopUpdateAppName => "Elrinex.Desktop.Update";
        public string DesktopUpdateExeFileName => DesktopUpdateAppName + ".exe";
        public string DesktopUpdateManifestFileName => "DesktopUpdateManifest.json";
        public string DownloadsPath => Path.Combine(dataDir, "downloads");
        public string DataDirectory => dataDir;
        public string ServiceDataRegValueName => "ServiceState";
        public string RestartRequiredRegValueName => "RestartRequired";
        public string ActivationMechanismRegValueName => "ActivationMechanism";
        public string RegElrinexSubkey => @"SOFTWARE\Elrinex.ai\Elrinex Noise Cancellation";
        public string SchedulerTaskName => "Elrinex.Auto.Update";
    }
}
