/*
 * Runs a downloaded installer as a child process and returns its exit code. Before launching, it
 * checks that the file exists and is signed by the expected signer, then stops the matching
 * Windows service. It builds the command line from the file extension and polls the process in
 * short waits until it exits or the overall time budget runs out. Telemetry events wrap the run,
 * inside a session the constructor opens.
 */
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Models.Telemetry.ServiceEvents;
using Elrinex.Desktop.Common.Services;
using Elrinex.Desktop.Common.Services.Impl;
using Serilog;

namespace Elrinex.Desktop.Update.Common;

public class UpdateRunner
{
    private readonly ILogger _logger;
    private readonly IUpdateSettings _updateSettings;
    private readonly IProcessFactory _processFactory;
    private readonly ITelemetryService _telemetryService;

    public UpdateRunner(ILogger logger, IUpdateSettings updateSettings, IProcessFactory processFactory, ITelemetryService telemetryService)
    {
        _logger = logger;
        _updateSettings = updateSettings;
        _processFactory = processFactory;
        _telemetryService = telemetryService;
        _telemetryService.StartSession("Elrinex update start", null);
    }
        
    /// <summary>
    /// Runs synchronously and returns an already completed Task. It throws FileNotFoundException
    /// for a missing file, InvalidDataException for a bad signature or extension, and
    /// InvalidOperationException on timeout. The start event is logged only after both checks pass.
    /// </summary>
    public Task<int> Execute(string installerPath, bool runByScheduler)
    {
        _logger.Information("UpdateRunner starting");
        if (!File.Exists(installerPath))
            throw new FileNotFoundException($"Installer does not exist: {installerPath}");
            
        if (!InstallerValidator.IsSignatureValid(installerPath, _logger, "ELRINEX.AI INC"))
            throw new InvalidDataException($"Invalid file signature or signer for installerPath: {installerPath}");

        _telemetryService.LogEvent(new PerformUpdateStartEvent(installerPath, runByScheduler));

        string processName;
        List<string> arguments;
        // The extension match ignores case, so ".EXE" and ".Msi" are accepted too. Any other
        // extension throws before any service is stopped.
        if (string.Compare(Path.GetExtension(installerPath), ".exe", StringComparison.OrdinalIgnoreCase) == 0) {
            processName = installerPath; // run the executable directly
            arguments = new List<string> { "/qn" };
        }
        else if (string.Compare(Path.GetExtension(installerPath), ".msi", StringComparison.OrdinalIgnoreCase) == 0) {
            processName = "msiexec";
            // msiexec does a quiet install and writes a verbose log to a new timestamped file.
            arguments = new List<string> { "/q", "/i", installerPath, "/l*v", GetInstallerLog() };
        }
        else
        {
            throw new InvalidDataException($"Invalid File Extension for installerPath: {installerPath}");
        }

        // Wait() blocks until StopService finishes, and a failure there surfaces as an
        // AggregateException before any installer starts.
        StopServiceAsync(installerPath).Wait(); // the installer must not start before the service has stopped

        var updateProcess = _processFactory.CreateProcess(processName, arguments);
            
        updateProcess.Start();
        // With a 10-minute budget and 5-second waits, the loop makes about 120 rounds, logging the
        // process id each time. A wait that begins just before expiry can overrun by up to one
        // interval.
        var processExitWaitExpiry = DateTime.UtcNow + _updateSettings.UpdateRunnerProcessExecutionTimeSpan;
        var exited = false;
        while (DateTime.UtcNow < processExitWaitExpiry)
        {
            _logger.Information($"Waiting on process: {updateProcess.Id} - {installerPath}");
            if (!updateProcess.WaitForExit(_updateSettings.UpdateRunnerWaitForProcessExitTimeSpan))
                continue; // check if time has expired and loop again

            _logger.Information($"Process has exited: {updateProcess.Id} - {installerPath}");
            exited = true;
            break;
        }

        // On timeout, no end telemetry event is logged and no exit code is read.
        if (!exited)
        {
            throw new InvalidOperationException("Process never exited in expected time: " +
                                                $"{_updateSettings.UpdateRunnerProcessExecutionTimeSpan.TotalMinutes} minutes.  " +
                                                $"{updateProcess.Id} - {installerPath}");
        }

        _logger.Information($"Installer Process Exit Code: {updateProcess.ExitCode}");
        _telemetryService.LogEvent(new PerformUpdateEndEvent(installerPath, updateProcess.ExitCode, runByScheduler));
        return Task.FromResult(updateProcess.ExitCode);
    }

    private async Task StopServiceAsync(string installerPath)
    {
        // Matches on a substring of the whole path, so a folder name containing "AccentTranslator"
        // also selects that service. Every other path stops the noise cancellation service.
        await WindowsServiceHelper.StopService(
            installerPath.Contains("AccentTranslator", StringComparison.InvariantCultureIgnoreCase)
            ? "Elrinex.AccentTranslatorService" : "Elrinex.NoiseCancellationService", 
            _logger);
    }

    private static string GetInstallerLog()
    {
        // This produces, for example,
        // "<ProgramData>\Elrinex.ai\Logs\Elrinex.Autoupdate.Installer_NC_<yyyyMMdd_HHmmss>.log".
        // The timestamp has one-second resolution, so two runs in the same second share a name.
        var logsDir = UpdateSettings.GetLogsDir();
        return Path.Combine(logsDir,
            $"Elrinex.Autoupdate.Installer_{UpdateSettings.ProductType}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.log");
    }
}
