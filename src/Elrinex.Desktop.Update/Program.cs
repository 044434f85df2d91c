/*
 * Entry point of the updater: it builds the dependency-injection container, adds every registered
 * Command to a RootCommand, and lets System.CommandLine send the process arguments to the matching
 * command. Logging is set up inside ConfigureServices before the container is built. An
 * Application Insights session is started only when the resolved telemetry service is that
 * concrete type. Unhandled exceptions are logged as fatal, and the finally block flushes Serilog
 * and then telemetry.
 */
using System.CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Elrinex.Desktop.Common;
using Elrinex.Desktop.Common.Services.Impl;
using Elrinex.Desktop.Update;
using Elrinex.Desktop.Update.Common;
using Serilog;
using Common = Elrinex.Desktop.Common;
using ILogger = Serilog.ILogger;

// Declared outside the try block so that finally can flush it even when startup fails.
AppInsightsTelemetryService? telemetryService = null;

try
{
    var services = new ServiceCollection();
    ConfigureServices(services);
    using ServiceProvider provider = services.BuildServiceProvider();

    var allCommands = provider.GetServices<Command>();
    // The as-cast yields null for any other ITelemetryService implementation, which skips both the
    // session start and the final flush.
    telemetryService = provider.GetService<Common.Services.ITelemetryService>() as AppInsightsTelemetryService;
    telemetryService?.StartSession("Elrinex update start");

    var rootCommand = new RootCommand(description: "Elrinex Desktop Update System Mode");
    allCommands.ToList().ForEach(rootCommand.AddCommand);
    await rootCommand.InvokeAsync(args);
}
catch (Exception ex)
{
    Serilog.Log.Fatal(ex, "Host terminated unexpectedly");
}
finally
{
    await Serilog.Log.CloseAndFlushAsync();
    if (telemetryService != null) await telemetryService.FlushTelemetryAsync();
}

static void ConfigureServices(IServiceCollection services)
{
    String[] commandLineArgs = Environment.GetCommandLineArgs();
    // Element 0 is the program path, so element 1 is the subcommand. "performupdate" adds
    // "_performupdate" to the log name, and with no arguments nothing is added.
    string processNameSuffix = (commandLineArgs?.Length > 1) ? "_" + commandLineArgs[1] : string.Empty;

    Serilog.Log.Logger = LoggerFactory.CreateLogger(UpdateSettings.GetLogsDir(), "Elrinex.Desktop.Update" + processNameSuffix, UpdateSettings.ProductType, true);
    services.AddSingleton(Serilog.Log.Logger);

    // Both commands are registered as Command so that GetServices<Command> returns both; as
    // transients, each resolve builds a new instance.
    services.AddTransient<Command, PerformUpdateCommand>();
    services.AddTransient<Command, ShowToastNotificationCommand>();
    services.AddTransient<UpdateRunner>();
    services.AddTransient<Common.Services.IProcessFactory, Common.Services.Impl.ProcessFactory>();

    services.AddTransient<IUpdateSettings, UpdateSettings>();
    services.AddSingleton<Common.Services.IUserContextService, Common.Services.Impl.UserContextService>();
    services.AddSingleton<Common.Services.ICommonSettings, Common.Services.Impl.CommonSettings>();
    services.AddSingleton<Common.Services.IMachineInfoService, Common.Services.Impl.MachineInfoService>();
    services.AddSingleton<Common.Helpers.IThreadDispatcher, Common.Services.Impl.NullThreadDispatcher>();
    services.AddSingleton<Common.Services.ITelemetryService, Common.Services.Impl.AppInsightsTelemetryService>();
    services.AddSingleton<Common.Services.IFeedbackService, Common.Services.Impl.NullFeedbackService>();
    services.AddSingleton<Common.Services.ITelemetryFeedbackService, Common.Services.Impl.TelemetryFeedbackService>();
    services.AddSingleton<Common.Services.ITelemetrySettings, UpdateTelemetrySettings>();
    services.AddSingleton<Common.Services.ITelemetrySession, Common.Services.Impl.AppInsightsTelemetrySession>();
}
