/*
 * Builds a generic host that runs two background workers against a set of shared singletons, then
 * lets System.CommandLine parse the arguments and run the host from the root command's handler.
 * The `--console` flag decides whether the host is tied to Windows service lifetime before `Build`
 * is called. Logging is set up inside `ConfigureServices` by checking the raw process arguments,
 * apart from the parser, and the resulting Serilog logger is registered for injection.
 */
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Parsing;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging.EventLog;
using Elrinex.Desktop.Common;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Services;
using Elrinex.Desktop.Common.Services.Impl;
using Elrinex.Desktop.Service;
using Elrinex.Desktop.Service.Services;
using Elrinex.Desktop.Service.Services.Impl;
using Elrinex.Desktop.Service.Workers;

namespace Elrinex.Desktop.Service;

internal class Program
{
    static async Task Main(string[] args)
    {
        // The builder is only configured here. The handler below captures it and calls `Build`
        // later, so `UseWindowsService` can still be applied after these registrations.
        IHostBuilder builder = Host.CreateDefaultBuilder(args)
            .ConfigureServices((services) =>
                {
                    ConfigureLogging(services);
                    // `ServiceWorker` signals the shared `IAppStartupWaiter`, and
                    // `RpcServiceWorker` blocks on that signal before it accepts any connection.
                    services.AddHostedService<ServiceWorker>();
                    services.AddHostedService<RpcServiceWorker>();
                    services.AddWindowsService(options =>
                    {
                        options.ServiceName = "ElrinexDesktopService";
                    });
                    services.AddSingleton<IClientMessenger, ClientMessenger>();
                    services.AddSingleton<IRpcServerListener, RpcServerListener>();
                    services.AddSingleton<ICommonSettings, CommonSettings>();
                    services.AddSingleton<IMachineInfoService, MachineInfoService>();
                    services.AddSingleton<IAutoUpdateManager, AutoUpdateManager>();
                    services.AddSingleton<IServiceSettings, ServiceSettings>();
                    services.AddSingleton<IUserContextService, UserContextService>();
                    services.AddSingleton<IThreadDispatcher, ThreadDispatcher>();
                    services.AddSingleton<IRpcServerConnectionFactory, RpcServerConnectionFactory>();
                    services.AddSingleton<IRpcServerListenerFactory, RpcServerListenerFactory>();
                    services.AddSingleton<IProcessFactory, ProcessFactory>();
                    services.AddSingleton<IFeedbackService, NullFeedbackService>();
                    services.AddSingleton<ITelemetryService, AppInsightsTelemetryService>();
                    services.AddSingleton<ITelemetryFeedbackService, TelemetryFeedbackService>();
                    services.AddSingleton<ITelemetrySettings, ServiceTelemetrySettings>();
                    services.AddSingleton<ITelemetrySession, AppInsightsTelemetrySession>();
                    // This must be a singleton so that both workers see the same wait handle;
                    // separate instances would leave the RPC worker waiting forever.
                    services.AddSingleton<IAppStartupWaiter, AppStartupWaiter>();
                    // Sets the Windows event log name and source used by the host's event log
                    // provider.
                    services.Configure<EventLogSettings>(config =>
                    {
                        config.LogName = "Elrinex Desktop Service";
                        config.SourceName = "Elrinex Desktop Service Source";
                    });
                }
            );

        var rootCommand = new RootCommand("Elrinex Desktop Service");
        // The flag defaults to false when it is absent, which selects service mode.
        var consoleOption = new Option<bool>("--console", "Run the service in console mode") { IsRequired = false };
        rootCommand.AddOption(consoleOption);

        rootCommand.SetHandler((bool runAsConsole) =>
        {
            if (!runAsConsole)
            {
                // This is skipped in console mode, so the host keeps its default console lifetime.
                builder.UseWindowsService();
            }

            var host = builder.Build();
            // `Run` blocks until the host shuts down, so the handler returns only after both
            // workers have stopped.
            host.Run();
        }, consoleOption);

        // The parser itself handles help and parse errors; in those cases the handler, and so the
        // host, never runs.
        await rootCommand.InvokeAsync(args);
    }

    internal static void ConfigureLogging(IServiceCollection services)
    {
        // We are allowing Serilog to be passed around as an ILogger, because its the default.
        var runAsConsole = Environment.GetCommandLineArgs().ToList().Contains("--console");
        // The product type is passed unchanged to the logger factory, together with the service's
        // log directory.
        var productType = "NC";
        // `runAsConsole` is an exact string match on `--console` in the raw process arguments, not
        // the parsed option value.
        Serilog.Log.Logger = LoggerFactory.CreateLogger(ServiceSettings.GetLogsDir(),
            "Elrinex.Desktop.Service", productType, runAsConsole);
        // Registers the Serilog logger instance so that the workers receive `Serilog.ILogger`
        // through constructor injection.
        services.AddSingleton(Serilog.Log.Logger);
    }
}
