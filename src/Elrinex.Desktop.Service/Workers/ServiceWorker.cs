/*
 * Logs and reports service startup through telemetry, then releases the startup latch so the RPC
 * worker can begin accepting clients. After that it sends a timestamped message through the client
 * messenger every 30 seconds until the host stops. A service exit event is then logged.
 */
using Elrinex.Desktop.Common.Extensions;
using Elrinex.Desktop.Common.Models.Telemetry.ServiceEvents;
using Elrinex.Desktop.Common.Services;
using Elrinex.Desktop.Service.Services;
using Serilog;

namespace Elrinex.Desktop.Service.Workers;

public class ServiceWorker : BackgroundService
{
    private readonly ILogger _logger;
    private readonly IClientMessenger _clientMessenger;
    private readonly IHostApplicationLifetime _hostApplicationLifetime;
    private readonly IMachineInfoService _machineInfoService;
    private readonly ITelemetryService _telemetryService;
    private readonly IAutoUpdateManager _autoUpdateManager;
    private readonly IAppStartupWaiter _appStartupWaiter;

    public ServiceWorker(
        ILogger logger,
        IClientMessenger clientMessenger,
        IHostApplicationLifetime hostApplicationLifetime,
        IMachineInfoService machineInfoService,
        ITelemetryService telemetryService,
        IAutoUpdateManager autoUpdateManager,
        IAppStartupWaiter appStartupWaiter)
    {
        _logger = logger;
        _clientMessenger = clientMessenger;
        _hostApplicationLifetime = hostApplicationLifetime;
        _machineInfoService = machineInfoService;
        _telemetryService = telemetryService;
        _autoUpdateManager = autoUpdateManager;
        _appStartupWaiter = appStartupWaiter;

        // The telemetry session is started in the constructor, so it exists before the start and
        // exit events are logged in `ExecuteAsync`.
        _telemetryService.StartSession("Elrinex Desktop Service start");
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.Information("Starting up Elrinex Service...");
        _logger.Information("  Version:    " + _machineInfoService.AppVersion);
        _logger.Information("  DeviceName: " + _machineInfoService.DeviceName);

        _telemetryService.LogEvent(new ServiceStartEvent(
            _machineInfoService.DeviceId,
            _machineInfoService.UserDomainName,
            _machineInfoService.OsVersion,
            _machineInfoService.ProcessorBrand.ToString(),
            _machineInfoService.GetCpuInfo().Name.SubstringStart(150),
            _machineInfoService.GetTotalMemory().ToString() ?? "Unknown"));

        // The latch is released only after the start event is logged, so RPC accepting begins
        // after startup telemetry.
        _appStartupWaiter.AppStartupCompleted();

        _autoUpdateManager.CleanUpDesktopUpdateTmpFolder();

        while (!stoppingToken.IsCancellationRequested)
        {
            _logger.Information($"Worker running at: {DateTimeOffset.Now}");
            try
            {
                // The loop waits 30 seconds between broadcasts. Stopping the host cancels the
                // delay immediately instead of waiting out the interval.
                await Task.Delay(30000, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break; // the service is stopping: fall through to the exit event
            }
            int clients = _clientMessenger.GetNumConnectedClients();

            // The message goes through the same messenger that `RpcServiceWorker` fills with
            // connections.
            await _clientMessenger.SendMessageToClientAsync($"Message from server at {DateTimeOffset.Now}").ConfigureAwait(false);
        }

        // This is reached either through the cancellation `break` or through the loop condition,
        // so the exit event is logged on a normal stop.
        _telemetryService.LogEvent(new ServiceExitEvent());
    }
}
