/*
 * Implements the "performupdate" command, which runs an installer with retries and keeps retry
 * state in the registry so a later run can resume it. When it runs as SYSTEM without --scheduler,
 * it first registers a logon task that relaunches this executable with --scheduler and the same
 * installer arguments, and it resets the stored attempt count and version. It then starts a toast
 * process and calls UpdateRunner until an MSI success code comes back or the attempt budget is
 * spent. On success it clears the retry state, records whether a restart is needed and deletes the
 * installer. On failure it reports telemetry and starts a service and the app. The finally block
 * kills the toast process and deletes the scheduler task.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Models.Telemetry.ServiceEvents;
using Elrinex.Desktop.Common.Services;
using Elrinex.Desktop.Common.Services.Impl;
using Elrinex.Desktop.Update.Common;
using ILogger = Serilog.ILogger;

namespace Elrinex.Desktop.Update;

public class PerformUpdateCommand : Command
{
    private readonly ILogger _logger;
    private readonly UpdateRunner _updateRunner;
    private readonly IMachineInfoService _machineInfoService;
    private readonly ITelemetryService _telemetryService;
    private readonly IProcessFactory _processFactory;

    /// <summary>
    /// --installerPath and --installerVersion are required, so System.CommandLine rejects a call
    /// that lacks either one before Execute runs. --scheduler is a flag that defaults to false.
    /// </summary>
    public PerformUpdateCommand(ILogger logger, UpdateRunner updateRunner, IProcessFactory processFactory, IMachineInfoService machineInfoService, ITelemetryService telemetryService) : base("performupdate", "Perform an auto update")
    {
        _logger = logger;
        _updateRunner = updateRunner;
        _processFactory = processFactory;
        _machineInfoService = machineInfoService;
        _telemetryService = telemetryService;

        var runByScheduler = new Option<bool>("--scheduler", "Set when app started by scheduler") { IsRequired = false };
        AddOption(runByScheduler);
        var installerPath = new Option<string>("--installerPath", "Path to installer") { IsRequired = true };
        AddOption(installerPath);
        var installerVersion = new Option<string>("--installerVersion", "Version of installer") { IsRequired = true };
        AddOption(installerVersion);

        // SetHandler binds the option values to Execute's parameters by position: installerPath,
        // installerVersion, then runByScheduler.
        this.SetHandler(Execute, installerPath, installerVersion, runByScheduler);
    }

    /// <summary>
    /// Returns 0 when the installer reports success or success with a reboot needed. Returns 1 when
    /// attempts run out or an exception escapes.
    /// </summary>
    private async Task<int> Execute(string installerPath, string installerVersion, bool runByScheduler)
    {
        _logger.Information("---------------- Starting up PerformUpdateCommand -----------------");
        _logger.Information($"  Version:     {_machineInfoService.AppVersion}");
        _logger.Information($"  DeviceName:  {_machineInfoService.DeviceName}");
        _logger.Information($"  Logon user:  {WindowsIdentity.GetCurrent().Name}");

        _logger.Information("PerformUpdateCommand() installerPath: " + installerPath);
        _logger.Information("PerformUpdateCommand() installerVersion: " + installerVersion);
        _logger.Information($"PerformUpdateCommand() runByScheduler: {runByScheduler}");

        // The HKLM key is opened, or created, only for SYSTEM. For any other user it stays null,
        // every key?. call below is skipped, and the attempt count starts at 0.
        bool isSystemUser = WindowsIdentity.GetCurrent().IsSystem;
        int toastWndProcessId = 0;
        using RegistryKey? key = isSystemUser
            ? Registry.LocalMachine.OpenSubKey(UpdateSettings.RegElrinexSubkey, writable: true) ??
              Registry.LocalMachine.CreateSubKey(UpdateSettings.RegElrinexSubkey)
            : null;

        try
        {
            // A first SYSTEM run schedules a rerun at logon and resets the counter. A run launched
            // by the scheduler skips this and resumes from the stored count, so failed attempts
            // from both runs share one budget.
            if (runByScheduler == false && isSystemUser)
            {
                string args = $"performupdate --scheduler --installerPath \"{installerPath}\" --installerVersion \"{installerVersion}\"";
                Scheduler.CreateTask(Environment.ProcessPath!, args, _logger);

                key?.SetValue(UpdateSettings.RegReinstallAttemptCountValueName, 0);
                key?.SetValue(UpdateSettings.RegReinstallUpdateVersionValueName, installerVersion);
            }

            // A missing value reads as 0. If the stored count is already at or above the maximum,
            // the loop never runs and the failure branch below is taken without running the
            // installer. For example, with a maximum of 3 and a stored count of 1, at most two
            // more attempts run.
            uint reinstallAttemptCount = key != null ? Convert.ToUInt32(key.GetValue(UpdateSettings.RegReinstallAttemptCountValueName, 0)) : 0;

            toastWndProcessId = StartToastWindowProcess(isSystemUser);

            bool updated = false;
            while (reinstallAttemptCount < UpdateSettings.ReinstallAttemptsMax)
            {
                ++reinstallAttemptCount;
                _logger.Information($"Trying to run update installer, attempt: {reinstallAttemptCount}");

                int result = await _updateRunner.Execute(installerPath, runByScheduler);
                _logger.Information($"Installer completed with code: {result}");

                // 0 and 3010 are the Windows Installer success codes; 3010 means success but a
                // reboot is needed. Any other code counts as a failed attempt.
                bool success = result == (int)MSIWellKnownExitCodes.ERROR_SUCCESS;
                bool restartIsRequired = result == (int)MSIWellKnownExitCodes.ERROR_SUCCESS_REBOOT_REQUIRED;
                if (success || restartIsRequired)
                {
                    // Removing both values clears the retry state, so a later run starts counting
                    // from 0 again.
                    key?.DeleteValue(UpdateSettings.RegReinstallAttemptCountValueName);
                    key?.DeleteValue(UpdateSettings.RegReinstallUpdateVersionValueName);

                    // The flag is stored as the string "True" or "False" rather than as a number.
                    key?.SetValue(UpdateSettings.RestartRequiredValueName, restartIsRequired ? "True" : "False", RegistryValueKind.String);

                    DeleteInstallerAfterSuccessUpdate(installerPath);
                    updated = true;
                    break;
                }

                // The count is written after each failed attempt and before the delay, so an
                // interrupted run resumes with only the attempts that remain.
                key?.SetValue(UpdateSettings.RegReinstallAttemptCountValueName, reinstallAttemptCount);
                Thread.Sleep(UpdateSettings.NextAttemptDelayMs);
            }

            if (!updated && reinstallAttemptCount >= UpdateSettings.ReinstallAttemptsMax)
            {
                string msg = $"Unable to install update in {reinstallAttemptCount} attempts";
                _logger.Error(msg);

                _telemetryService.LogEvent(new PerformUpdateFailedEvent(msg));

                StartServiceAsync(installerPath);           // Call asynchroniously to prevent slow window message processing
                StartAppAfterInstallerFailed();

                // The three-second wait keeps the process alive while the unawaited service start
                // above continues.
                Task.Delay(3 * 1000).Wait();
                return 1;
            }

            return 0;
        }
        catch (Exception ex)
        {
            // An exception path only relaunches the app; unlike running out of attempts, it does
            // not start the service.
            _logger.Error(ex, $"PerformUpdateCommand() error: {ex.Message}");
            _telemetryService.LogEvent(new PerformUpdateFailedEvent(ex.Message));

            StartAppAfterInstallerFailed();

            return 1;
        }
        finally
        {
            // Runs on every exit path. A toast id of 0 is skipped, and DeleteTask tolerates a
            // missing task, so this cleanup also works for non-SYSTEM runs that never created the
            // task.
            KillToastWindowProcess(toastWndProcessId);
            Scheduler.DeleteTask(_logger);
            _logger.Information("---------------- PerformUpdateCommand exiting ---------------------");
        }
    }

    /// <summary>
    /// The post-increment check allows three delete attempts. It stops early when DoDeleteInstaller
    /// returns true and sleeps 3 seconds after each failure, including the last one. A final
    /// failure is only logged.
    /// </summary>
    private void DeleteInstallerAfterSuccessUpdate(string installerPath)
    {
        int attempt = 0;
        int attemptsMax = 3;

        while (attempt++ < attemptsMax && !DoDeleteInstaller(installerPath))
        {
            Thread.Sleep(3_000);
        }
    }

    /// <summary>
    /// Returns true when the file is gone, including when it never existed. Any exception, such as
    /// from a file that is still in use, returns false so the caller retries.
    /// </summary>
    private bool DoDeleteInstaller(string installerPath)
    {
        try
        {
            _logger.Information($"DeleteInstallerAfterSuccessUpdate: {installerPath}");
            if (File.Exists(installerPath))
            {
                File.Delete(installerPath);
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"DeleteInstallerAfterSuccessUpdate error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Reads the app's executable path from HKLM and launches it with --installer through
    /// ProcessExtensions.RunImpersonatedProcess. Returns 1 when the path value is missing,
    /// otherwise the cast result of that call; Execute ignores the result.
    /// </summary>
    private int StartAppAfterInstallerFailed()
    {
        using var key = Registry.LocalMachine.OpenSubKey(UpdateSettings.RegElrinexSubkey);

        string? installPath = (string?)key?.GetValue(UpdateSettings.RegAppExecPathValueName);

        if (installPath == null)
        {
            _logger.Warning("StartAppAfterInstallerFailed: Can't start as path to the app missed");
            return 1;
        }

        // "C:\App\app.exe" gives the working directory "C:\App"; a path with no backslash passes
        // null.
        int lastBackSlashAt = installPath.LastIndexOf('\\');
        string? workingDir = lastBackSlashAt == -1 ? null : installPath.Substring(0, lastBackSlashAt);
        string cmdLine = $"\"{installPath}\" --installer";

        _logger.Debug($"StartAppAfterInstallerFailed cmdLine:{cmdLine}");
        return (int)ProcessExtensions.RunImpersonatedProcess(null, _logger, cmdLine, workingDir);
    }

    private async Task StartServiceAsync(string installerPath)
    {
        // Picks one of two service names with a case-insensitive substring test on the installer
        // path, then starts that service through WindowsServiceHelper.
        await WindowsServiceHelper.StartService(installerPath.Contains("AccentTranslator", StringComparison.InvariantCultureIgnoreCase) ? "Elrinex.AccentTranslatorService" : "Elrinex.NoiseCancellationService", _logger);
    }

    /// <summary>
    /// Because Window class should be intialized in STA thread Process.Start should be executed
    /// </summary>
    /// <param name="isSystemAccount">Is current thread is running in SYSTEM account</param>
    /// <returns>Process ID</returns>
    private int StartToastWindowProcess(bool isSystemAccount, string text="")
    {
        // As SYSTEM, the toast is started through RunImpersonatedProcess with one command-line
        // string; otherwise the process factory starts it with an argument list. Execute passes no
        // text, so the empty message leaves the window's own text in place. Any failure returns 0,
        // which KillToastWindowProcess treats as nothing to kill.
        try
        {
            int processId;
            if (isSystemAccount)
            {
                string cmdLine = $"{Environment.ProcessPath} showtoast --message \"{text}\"";

                _logger.Debug($"StartToastWindowProcess cmdLine:{cmdLine}");
                processId = (int)ProcessExtensions.RunImpersonatedProcess(Environment.ProcessPath!, _logger, cmdLine, workingDir: null);
            }
            else
            {
                var arguments = new List<string> { "showtoast", "--message", text };

                _logger.Debug($"StartToastWindowProcess arg:{arguments}");
                var process = _processFactory.CreateProcess(Environment.ProcessPath!, arguments);
                process.Start();

                processId = process.Id;
            }
            return processId;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"StartToastWindowProcess error: {ex.Message}");
            return 0;
        }
    }

    private void KillToastWindowProcess(int toastWindowProcessId)
    {
        _logger.Information($"KillToastWindowProcess procId:{toastWindowProcessId}");
        try
        {
            // Failures, such as the process having already exited, are logged rather than thrown,
            // so the finally block still goes on to DeleteTask.
            if (toastWindowProcessId != 0)
            {
                Process.GetProcessById(toastWindowProcessId).Kill();
            }
        }
        catch (Exception ex)
        {
            _logger.Error($"KillToastWindowProcess error: {ex.Message}");
        }
    }

    /// <summary>
    /// Lists only the two installer results that Execute treats as success.
    /// </summary>
    private enum MSIWellKnownExitCodes
    {
        ERROR_SUCCESS = 0,
        ERROR_SUCCESS_REBOOT_REQUIRED = 3010,
    }
}
