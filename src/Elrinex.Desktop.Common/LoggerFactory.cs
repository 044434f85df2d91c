/*
 * Builds a Serilog logger that accepts every level from Verbose up and adds log-context properties
 * to each event. Events are written as rendered compact JSON to a daily file under logsDir. A
 * coloured console sink is added when logToConsole is set, and a debug-output sink is added while
 * a debugger is attached. Both extra sinks share one text template.
 */
using System.Diagnostics;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Compact;
using Serilog.Sinks.SystemConsole.Themes;

namespace Elrinex.Desktop.Common;

public static class LoggerFactory
{
    public static ILogger CreateLogger(
        string logsDir,
        string logFilePrefix,
        string productType,
        bool logToConsole = false)
    {
        var loggerConfiguration = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .Enrich.FromLogContext();

        // Serilog inserts a date stamp after the trailing underscore, for example "app_x_" plus
        // the date plus ".log". It keeps at most 20 files. Because rollOnFileSizeLimit is false, a
        // file that reaches 1 GiB stops taking events until the next day's file starts. shared:
        // true lets several processes write to the same file.
        loggerConfiguration = loggerConfiguration.
            WriteTo.File(new RenderedCompactJsonFormatter(),
                path: Path.Combine(logsDir, $"{logFilePrefix}_{productType}_.log"),
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: false,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                retainedFileCountLimit: 20,
                shared: true);

        if (logToConsole)
        {
            loggerConfiguration = loggerConfiguration.WriteTo.Console(
                outputTemplate: "{Timestamp:HH:mm:ss.fff} {Level:w3} {SourceContext} {Message:lj}{NewLine}{Exception}",
                theme: AnsiConsoleTheme.Code);
        }

        // Checked once, when the logger is built; attaching a debugger later adds no debug sink.
        if (Debugger.IsAttached)
        {
            loggerConfiguration = loggerConfiguration.WriteTo.Debug(
                outputTemplate: "{Timestamp:HH:mm:ss.fff} {Level:w3} {SourceContext} {Message:lj}{NewLine}{Exception}");
        }

        return loggerConfiguration.CreateLogger();
    }
}
