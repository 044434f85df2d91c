using System.IO.Pipes;
using System.Reflection;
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
/// hands it, 004's RpcClient is the app's end. The listener's pipe ACL and the client's pipe listing are Windows-only,
/// so the test opens the pipe plainly and connects the client's pipe directly.
/// </summary>
public class RpcContractTests : IAsyncLifetime
{
    private const string PipeName = @"\\.\pipe\ElrinexDesktopService-NC";
    private readonly ILogger _logger = new LoggerConfiguration().CreateLogger();
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "elrinex-service-" + Guid.NewGuid());
    private readonly RecordingCallbacks _callbacks = new();
    private ClientMessenger _messenger = null!;
    private IRpcClient _client = null!;

    public async Task InitializeAsync()
    {
        _messenger = new ClientMessenger(_logger);
        var manager = new AutoUpdateManager(_logger, new TempServiceSettings(_dataDir), _messenger, new ProcessFactory(), new NullTelemetryService());
        var connection = new RpcServerConnectionFactory(_logger, manager).Create();
        var stream = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var server = new PipeServerWithCallback<IRpcCallbackApi, IRpcApi>(new NetJsonPipeSerializer(), stream, () => connection);
        var accepted = server.WaitForConnectionAsync();

        _client = new RpcClientFactory(_logger).Create(_callbacks);
        var pipeClient = (PipeClientWithCallback<IRpcApi, IRpcCallbackApi>)typeof(RpcClient)
            .GetField("_pipeClient", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_client)!;
        await pipeClient.ConnectAsync();
        await accepted;
        connection.SetPipeServer(server);
        _messenger.AddConnection(connection);
    }

    public Task DisposeAsync()
    {
        _client.Dispose();
        return Task.CompletedTask;
    }

    [Fact]
    public async Task Calls_reach_the_update_manager_and_pushes_reach_the_app()
    {
        Assert.Equal("Hello response from server: ping", await _client.SendToServerAsync("ping"));
        Assert.Equal(ServiceState.None, await _client.GetServiceStateAsync());

        await _messenger.SendMessageToClientAsync("from the service");

        Assert.Equal("from the service", await _callbacks.Message.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task A_download_outside_the_update_domain_is_refused_and_one_inside_reports_back()
    {
        using var server = new LocalHttpServer((_, _) => (200, "installer"));

        await _client.StartDownloadAsync(new DownloadParams { Version = "2.0.0", DownloadUrl = server.BaseUrl + "Elrinex.msi", WithinScheduledPeriod = true });
        Assert.Equal(ServiceState.None, await _client.GetServiceStateAsync());
        Assert.Empty(server.Requests);

        // An update-domain download starts; on Linux it goes as far as the WinHTTP proxy lookup, whose failure reaches the app.
        await _client.StartDownloadAsync(new DownloadParams { Version = "2.0.0", DownloadUrl = "https://downloads.elrinex.example/Elrinex.msi", WithinScheduledPeriod = true });
        var (cancelled, error) = await _callbacks.DownloadComplete.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.False(cancelled);
        Assert.Equal("Failed due to unknown reason", error);
        Assert.Equal(ServiceState.Downloading, await _client.GetServiceStateAsync());
        await _client.ResetServiceStatusAsync();
        Assert.Equal(ServiceState.None, await _client.GetServiceStateAsync());
    }

    private sealed class RecordingCallbacks : NullRpcCallbackApi, IRpcCallbackApi
    {
        public TaskCompletionSource<string> Message { get; } = new();

        public TaskCompletionSource<(bool, string)> DownloadComplete { get; } = new();

        void IRpcCallbackApi.MessageReceived(string message) => Message.TrySetResult(message);

        void IRpcCallbackApi.UpdateDownloadComplete(bool isCancelled, string errorMessage, DateTime downloadTime) =>
            DownloadComplete.TrySetResult((isCancelled, errorMessage));
    }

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
