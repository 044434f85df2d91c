/*
 * Implements the application's ILogger over one Serilog logger. The static constructor builds that
 * logger once and also installs it as the global Log.Logger. Every instance writes through it to
 * the console with a readable template, and to daily rolling compact-JSON files in the logs
 * directory from the app settings.
 */
using System;
using System.IO;

using Elrinex.Packages.Desktop.Shared.Interfaces;
using Elrinex.Packages.Desktop.Shared.Models;
using Elrinex.Packages.Desktop.Shared.Services.AppSettings;

using Serilog;
using Serilog.Events;
using Serilog.Formatting.Compact;
using Serilog.Sinks.SystemConsole.Themes;

// ReSharper disable once CheckNamespace
namespace Elrinex.Packages.Desktop.Shared.Services;

public class Logger : Elrinex.Packages.Desktop.Shared.Interfaces.ILogger
{
    private static readonly Serilog.ILogger _logger;

    /// <summary>
    /// Runs once before first use; if building the logger throws, for example while reading the
    /// settings, every later use of Logger fails with a TypeInitializationException.
    /// </summary>
    static Logger()
    {
        Log.Logger = CreateLogger();
        _logger = Log.Logger;
    }

    /// <summary>
    /// The exception's message becomes the log text, and the exception itself is attached to the
    /// event.
    /// </summary>
    public void LogCritical(Exception ex) => _logger.Fatal(ex, ex.Message);

    public void LogTrace(
        string message) => _logger.Verbose(message);

    public void LogInformation(
        string message) => _logger.Information(message);

    public void LogDebug(
        string message)
    {
    }

    public void LogWarning(
        string message) => _logger.Warning(message);

    public void LogError(
        string message) => _logger.Error(message);

    private static Serilog.ILogger CreateLogger()
    {
        // An event renders as, for example, "14:03:07.125 inf Context" followed by the message on
        // an indented second line; w3 gives a lowercase three-letter level.
        const string outputTemplate =
            "{Timestamp:HH:mm:ss.fff} {Level:w3} {SourceContext}{NewLine}" +
            "             {Message:lj}{NewLine}{Exception}";

        // The file name is the internal app name plus "_.log"; daily rolling inserts the date
        // after the underscore.
        string logFilePath = Path.Combine(new AppSettings.AppSettings().LogsDir, $"{Strings.InternalAppName}_.log");

        return new LoggerConfiguration()
               .MinimumLevel.Verbose()
               .Enrich.FromLogContext()
               .WriteTo.Console(LogEventLevel.Verbose,
                                outputTemplate,
                                theme: AnsiConsoleTheme.Code)
               .WriteTo.File(
                   new RenderedCompactJsonFormatter(),
                   logFilePath,
                   fileSizeLimitBytes: 1024 * 1024 * 1024,
                   rollingInterval: RollingInterval.Day,
                   rollOnFileSizeLimit: true,
                   retainedFileCountLimit: 10,
                   restrictedToMinimumLevel: LogEventLevel.Verbose)
               .CreateLogger();
    }
}
