/*
 * Tracks a single update installer through the states None, Downloading, Downloaded and Started.
 * It fetches the installer with a throttled FileDownloader, accepts it only when signature and
 * expected hash both validate, and installs it by launching a separately copied updater
 * executable. Download requests enter at StartDownloadAsync, which either adopts a valid file
 * already in the downloads folder or hands off to DoStartDownloadAsync, whose downloader events
 * end in HandleDownloadCompleted. StartInstallAsync checks the file again and calls BeginInstall,
 * and its result flows through HandleInstallCompleted. Version, path, URI, hash and download time
 * share one Data record that is stored as JSON in a machine-wide registry value; the constructor
 * reloads it and either rebuilds the Downloaded state or clears everything, and outcomes go to
 * clients through IClientMessenger and to telemetry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Downloader;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Models.Telemetry.ServiceEvents;
using Elrinex.Desktop.Common.Rpc.Shared;
using Elrinex.Desktop.Common.Services;
using Serilog;
using Task = Microsoft.Win32.TaskScheduler.Task;

namespace Elrinex.Desktop.Service.Services.Impl;

public class AutoUpdateManager : IAutoUpdateManager, IDisposable
{
    /// <summary>
    /// Expected signer passed to every InstallerValidator.IsSignatureValid call here: the
    /// downloaded installer, a cached installer and the copied updater executable are all checked
    /// against it.
    /// </summary>
    private const string CodeSignerOrganization = "ELRINEX.AI INC";

    private readonly IClientMessenger _clientMessenger;
    private readonly ILogger _logger;
    private readonly IProcessFactory _processFactory;
    private readonly IServiceSettings _serviceSettings;
    private readonly ITelemetryService _telemetryService;
    /// <summary>
    /// Token of the current _downloadInterruptTokenSource, handed to DownloadFileTaskAsync;
    /// canceling that source from ResetServiceStateAsync or CleanupBeforeApplyNewVersion stops the
    /// transfer.
    /// </summary>
    private CancellationToken _cancelDownloadToken;

    /// <summary>
    /// The persisted record: StoreServiceData serializes it whole into the registry and
    /// LoadServiceData replaces it. ServiceState is not part of it and is rebuilt at startup from
    /// whether the recorded file still validates.
    /// </summary>
    private Data _data = new();
    private bool _disposedValue;
    /// <summary>
    /// Downloader whose completion counts. OnDownloadFileCompleted ignores any sender that is not
    /// this instance, so nulling or replacing it silences a superseded download.
    /// </summary>
    private FileDownloader _downloader;

    /// <summary>
    /// Source for the running download; DoStartDownloadAsync creates and disposes it, clearing the
    /// field only while it still holds its own instance.
    /// </summary>
    private CancellationTokenSource _downloadInterruptTokenSource;
    /// <summary>
    /// Last 5 percent threshold reported to clients; reset to 0 when a download starts or
    /// completes.
    /// </summary>
    private double _prevDownloadProgress;


    public AutoUpdateManager(ILogger logger, IServiceSettings serviceSettings, IClientMessenger clientMessenger,
        IProcessFactory processFactory, ITelemetryService telemetryService)
    {
        _logger = logger;
        _serviceSettings = serviceSettings;
        _clientMessenger = clientMessenger;
        _processFactory = processFactory;
        _telemetryService = telemetryService;

        CurrentVersion = ProductVersionHelper.GetAppVersion();

        // Runs after every dependency is assigned because restoring reads settings, validates
        // files and may write the registry; on return ServiceState is Downloaded or has been
        // reset.
        TryRestoreUpdateDownloadedState();
    }

    public Version CurrentVersion { get; }

    /// <summary>
    /// Assigned only through SetNewServiceState and held in memory only; StartDownloadAsync and
    /// StartInstallAsync both refuse to act while it is Started.
    /// </summary>
    public ServiceState ServiceState { get; private set; }

    private string InstallerVersion => _data.InstallerVersion;

    /// <summary>
    /// These getters read the current record, so their values change when LoadServiceData replaces
    /// it.
    /// </summary>
    public string InstallerPath => _data.InstallerPath;

    public string InstallerUri => _data.InstallerUri;

    public string InstallerHash => _data.InstallerHash;

    public DateTime InstallerDownloadTime => _data.InstallerDownloadTime;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void BeginInstall(string installerPath)
    {
        _logger.Information("AutoUpdateManager.BeginInstall() Version: " + InstallerVersion + " InstallerPath: " +
                            installerPath);
        try
        {
            _logger.Information("AutoUpdateManager::BeginInstall Copying Elrinex.Desktop.Update to " +
                                _serviceSettings.DesktopUpdateTempDirectory);
            // Wipes and refills DesktopUpdateTempDirectory; a missing AppRootPath throws
            // DirectoryNotFoundException, which the catch below reports as a failed install.
            CopyDesktopUpdate(_serviceSettings.AppRootPath, _serviceSettings.DesktopUpdateTempDirectory);

            var DesktopUpdateExeTempPath =
                Path.Combine(_serviceSettings.DesktopUpdateTempDirectory, _serviceSettings.DesktopUpdateExeFileName);
            _logger.Information("AutoUpdateManager::BeginInstall DesktopUpdateExeTempPath: " +
                                DesktopUpdateExeTempPath);
            _logger
                .Information(
                    $"AutoUpdateManager::BeginInstall Launching '{DesktopUpdateExeTempPath} performupdate --installerPath {InstallerPath}'");

            // The signature is checked on the copy, which is what actually runs; on failure an
            // error is reported and nothing is launched.
            if (!InstallerValidator.IsSignatureValid(DesktopUpdateExeTempPath, _logger,
                    CodeSignerOrganization))
            {
                _logger.Information(
                    "AutoUpdateManager::BeginInstall DesktopUpdate ExeTempPath signature not valid. Exiting...");
                HandleInstallCompleted(false, "DesktopUpdate ExeTempPath signature not valid.");
                return;
            }

            var argument = new List<string>
            {
                "performupdate",
                "--installerPath",
                InstallerPath,
                "--installerVersion",
                InstallerVersion
            };

            var p = _processFactory.CreateProcess(DesktopUpdateExeTempPath, argument);
            var success = p.Start();
            if (!success)
            {
                HandleInstallCompleted(false, "Update Process has failed to start");
                return;
            }

            // A successful Start counts as a launched install: state becomes Started and clients
            // are notified before the wait begins.
            HandleInstallCompleted(true, string.Empty);
            // Blocks this thread for up to about ten minutes (121 waits of 5 seconds) while the
            // updater runs.
            WaitForProcessExit(p);
            // Reaching here means the updater exited, or the wait gave up, while this service kept
            // running; it is reported as a failure, which moves Started back to Downloaded so
            // installing can be tried again.
            var err = $"DesktopUpdate exited with code '{p.ExitCode}', but service wasn't restarted.";
            HandleInstallCompleted(false, err);
        }
        catch (Exception ex)
        {
            // Any exception from copying, signature checking or process creation becomes a failed
            // install.
            _logger.Error("AutoUpdateManager::BeginInstall exception occurred : " + ex.Message);
            HandleInstallCompleted(false, ex.Message);
        }
    }

    /// <summary>
    /// Runs synchronously; forwards to StoreActivationMechanism, which refuses null or empty input.
    /// </summary>
    public void WriteActivationMechanismToRegistryAsync(string activationMechanism)
    {
        StoreActivationMechanism(activationMechanism);
    }

    public void ClearRestartFlag()
    {
        // Writes the text False to the restart-required registry value.
        StoreRestartFlag(false);
    }

    public void RestartMachineAsync()
    {
        try
        {
            _logger.Information("AutoUpdateManager::RestartMachineAsync");
            ClearRestartFlag();
            // Clears the flag before asking Windows for an immediate restart; a failure to start
            // shutdown.exe is only logged.
            Process.Start("shutdown.exe", "-r -t 0");
        }
        catch (Exception e)
        {
            _logger.Error("AutoUpdateManager::RestartMachineAsync failed with " + e.Message);
        }
    }

    /// <summary>
    /// Downloads a specified version if it doesn't exist yet. When download is complete/canceled/errored, the clientMessenger
    /// will send a completion notification.
    /// </summary>
    public async void StartDownloadAsync(DownloadParams p)
    {
        // Checks run in a fixed order: Started, cached file, schedule, duplicate request, cleanup,
        // domain. A valid cached installer is therefore reported even outside the scheduled
        // period, while a real download starts only inside it.
        try
        {
            _logger.Information(
                $"AutoUpdateManager::StartDownloadAsync " +
                $"v:'{p.Version}' withinSched:'{p.WithinScheduledPeriod}' hash:'{p.Sha256Hash}' bps:'{p.MaxBytesPerSec}' url:'{p.DownloadUrl}' ");

            // skip new version while installer is starting/on the machine
            // since we need just one client to receive this notification
            if (ServiceState == ServiceState.Started)
            {
                _logger.Information("AutoUpdateManager::StartDownloadAsync skip new version -> Installer started");
                // Sent with canceled false and a message, so the client sees a failure.
                await _clientMessenger.NotifyUpdateDownloadCompleteAsync(false, "Installer started",
                    InstallerDownloadTime).ConfigureAwait(false);
                return;
            }

            if (IsInstallerFileCached(p))
            {
                _logger.Debug("AutoUpdateManager::StartDownloadAsync skip -> Installer already downloaded");
                // Canceled false with an empty message is the same signal HandleDownloadCompleted
                // sends after a successful download, here carrying the cached file's download
                // time.
                await _clientMessenger.NotifyUpdateDownloadCompleteAsync(false, string.Empty, InstallerDownloadTime)
                    .ConfigureAwait(false);
                return;
            }

            if (!p.WithinScheduledPeriod)
            {
                // Outside the period the client receives no notification.
                _logger.Debug("AutoUpdateManager::StartDownloadAsync skip -> out of scheduled period");
                return;
            }

            //skip if double request for the same version 
            if (InstallerUri == p.DownloadUrl && ServiceState == ServiceState.Downloading)
            {
                // A repeat request for the URL already downloading is ignored silently; a
                // different URL falls through and cancels the running one during cleanup.
                _logger.Information("AutoUpdateManager::StartDownloadAsync skip -> Installer is downloading");
                return;
            }

            // An empty new path means an existing Downloaded installer is deleted here, since a
            // file matching this request would have been adopted by IsInstallerFileCached above.
            if (!CleanupBeforeApplyNewVersion(string.Empty))
            {
                _logger.Information(
                    "AutoUpdateManager::StartDownloadAsync -> Can't cleanup before start downloading");
                await _clientMessenger.NotifyUpdateDownloadCompleteAsync(false,
                    "Can't cleanup before start downloading", InstallerDownloadTime).ConfigureAwait(false);
                return;
            }

            // The domain is checked after cleanup, so a rejected URL has already canceled or
            // deleted the previous installer; the reset then clears the record and no completion
            // is sent.
            if (!IsUrlDomainWhitelisted(p.DownloadUrl))
            {
                _logger.Information("AutoUpdateManager::StartDownloadAsync -> Domain is not whitelisted: " +
                                    p.DownloadUrl);
                ResetServiceStateAsync();
                return;
            }

            // Not awaited (async void): its exceptions are handled inside it and never reach the
            // catch below.
            DoStartDownloadAsync(p);
        }
        catch (Exception e)
        {
            _logger.Error("AutoUpdateManager::StartDownloadAsync failed with " + e.Message);
            await _clientMessenger.NotifyUpdateDownloadCompleteAsync(false, "Failed due to unknown reason",
                InstallerDownloadTime).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// If installer is downloading - cancels download. Returns current version state to none.
    /// Also clears cached data
    /// </summary>
    public void ResetServiceStateAsync()
    {
        _logger.Information("AutoUpdateManager::ResetServiceStateAsync");
        // _downloader is left unchanged here, unlike in CleanupBeforeApplyNewVersion, so
        // OnDownloadFileCompleted does not filter out the canceled download's completion.
        _downloadInterruptTokenSource?.Cancel();
        SetNewServiceState(ServiceState.None);
        SetInstallerPath(string.Empty);
        _data.InstallerDownloadTime = DateTime.MinValue;
        _data.InstallerVersion = string.Empty;
        _data.InstallerHash = string.Empty;
        _data.InstallerUri = string.Empty;

        // Persisting the cleared record means a restart restores nothing.
        StoreServiceData();
    }

    /// <summary>
    /// Records and persists the new installer, wipes the downloads folder and awaits the transfer;
    /// the result arrives through OnDownloadFileCompleted, while this method handles exceptions and
    /// releases what it created. Locals mirror the fields so the finally block can tell its own
    /// downloader and source from those of a later download.
    /// </summary>
    private async void DoStartDownloadAsync(DownloadParams p)
    {
        FileDownloader downloader = null;
        CancellationTokenSource downloadInterruptTokenSource = null;
        try
        {
            SetNewServiceState(ServiceState.Downloading);
            // Download time stays MinValue until HandleDownloadCompleted accepts the file.
            _data.InstallerDownloadTime = DateTime.MinValue;
            _data.InstallerVersion = p.Version;
            _data.InstallerHash = p.Sha256Hash;
            _data.InstallerUri = p.DownloadUrl;
            var installerPath = GetInstallerPathFromUri(p.DownloadUrl);
            SetInstallerPath(installerPath);

            // Stored before the transfer so that after a restart TryRestoreUpdateDownloadedState
            // knows which file to look for; an incomplete file fails validation and the record is
            // reset.
            StoreServiceData();

            _telemetryService.LogEvent(new ServiceInstallerDownloadStartEvent(p.Version,
                p.DownloadUrl));

            // The field lets other methods cancel; the local lets finally dispose exactly this
            // source.
            _downloadInterruptTokenSource = downloadInterruptTokenSource = new CancellationTokenSource();
            _cancelDownloadToken = _downloadInterruptTokenSource.Token;

            // MaxBytesPerSec is passed through as the download throttle.
            _downloader = downloader = new FileDownloader(p.MaxBytesPerSec, _logger);
            downloader.DownloadStarted += OnDownloadStarted;
            downloader.ChunkDownloadProgressChanged += OnChunkDownloadProgressChanged;
            downloader.DownloadProgressChanged += OnDownloadProgressChanged;
            downloader.DownloadFileCompleted += OnDownloadFileCompleted;

            _logger.Warning("AutoUpdateManager::DoStartDownloadAsync Clearing and creating installerPath: " +
                            installerPath + " ");
            // Deletes the whole downloads folder, so only the new installer remains there and any
            // earlier file is lost even if it was valid.
            if (Directory.Exists(_serviceSettings.DownloadsPath))
            {
                Directory.Delete(_serviceSettings.DownloadsPath, true);
            }

            Directory.CreateDirectory(_serviceSettings.DownloadsPath);

            _logger.Warning(
                $"AutoUpdateManager::DoStartDownloadAsync Beginning download Uri: {p.DownloadUrl} installerPath: {installerPath} ");
            // Results are handled by OnDownloadFileCompleted; the catch below covers exceptions
            // thrown during setup or by this await.
            await downloader.DownloadFileTaskAsync(p.DownloadUrl, installerPath, _cancelDownloadToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error("AutoUpdateManager::DoStartDownloadAsync failed with " + ex.Message);
            // Only state is reset; the recorded version, URI and hash stay in memory and in the
            // registry.
            SetNewServiceState(ServiceState.None);
            await _clientMessenger.NotifyUpdateDownloadCompleteAsync(false, "Failed due to unknown reason",
                InstallerDownloadTime).ConfigureAwait(false);
        }
        finally
        {
            // release only this download's own downloader and source; a newer download may hold the fields by now
            if (downloader != null)
            {
                downloader.DownloadStarted -= OnDownloadStarted;
                downloader.ChunkDownloadProgressChanged -= OnChunkDownloadProgressChanged;
                downloader.DownloadProgressChanged -= OnDownloadProgressChanged;
                downloader.DownloadFileCompleted -= OnDownloadFileCompleted;
                // Clears the field only if it still points to this downloader; a newer download's
                // instance is left alone.
                Interlocked.CompareExchange(ref _downloader, null, downloader);
            }

            // a later reset or new download must not cancel a disposed source
            Interlocked.CompareExchange(ref _downloadInterruptTokenSource, null, downloadInterruptTokenSource);
            // Disposed after the field is released, so later Cancel calls reach a null field or a
            // newer source.
            downloadInterruptTokenSource?.Dispose();
        }
    }

    /// <summary>
    /// Validates the finished file and settles state: Downloaded with a fresh download time when
    /// all checks pass, otherwise None with the path cleared. Client notifications here are
    /// fire-and-forget.
    /// </summary>
    private void HandleDownloadCompleted(bool canceled, string errMessage)
    {
        try
        {
            // let's check everything here
            var isDownloadOk = !canceled && errMessage.Length == 0;
            // Signature and hash are checked only when the transfer itself succeeded; otherwise
            // both stay false without touching the file.
            var isSignValid = isDownloadOk && InstallerValidator.IsSignatureValid(InstallerPath, _logger,
                CodeSignerOrganization);
            var isHashValid = isDownloadOk && InstallerValidator.IsHashValid(InstallerPath, InstallerHash, _logger);

            if (isDownloadOk && isSignValid && isHashValid) // all checks are passed
            {
                // Set and stored before the state change, so the persisted record and the time
                // sent to the client match.
                _data.InstallerDownloadTime = DateTime.Now;
                StoreServiceData();
                SetNewServiceState(ServiceState.Downloaded);

                _logger.Warning(
                    $"AutoUpdateManager Download completed successfully. SetInstallerDownloadTime {InstallerDownloadTime}");

                _clientMessenger.NotifyUpdateDownloadCompleteAsync(canceled, errMessage, InstallerDownloadTime);
                // new Version throws if InstallerVersion is not a parseable version; the catch
                // below logs that after the client has already been notified.
                _telemetryService.LogEvent(new ServiceInstallerDownloadedEvent(new Version(InstallerVersion),
                    InstallerUri));
            }
            else
            {
                // The first failing condition names the error. Example: canceled with no error
                // text gives isDownloadOk false and "Download canceled"; a clean transfer whose
                // hash mismatches gives "Installer hash not valid".
                errMessage = !string.IsNullOrEmpty(errMessage)
                    ? errMessage
                    : !isDownloadOk
                        ? "Download canceled"
                        : !isSignValid
                            ? "Installer signature not valid"
                            : !isHashValid
                                ? "Installer hash not valid"
                                : "Unknown download error";

                _logger.Error(
                    $"AutoUpdateManager Download encountered an error: {errMessage} canceled:{canceled}");
                // Version, URI and hash are not cleared or stored here, so the registry keeps the
                // values written when the download began.
                SetNewServiceState(ServiceState.None);
                SetInstallerPath(string.Empty);
                _clientMessenger.NotifyUpdateDownloadCompleteAsync(canceled, errMessage, InstallerDownloadTime);
                _telemetryService.LogEvent(new ServiceInstallerDownloadFailedEvent(errMessage,
                    InstallerVersion, InstallerUri));
            }
        }
        catch (Exception e)
        {
            _logger.Error("AutoUpdateManager::HandleDownloadCompleted error " + e.Message);
        }
    }

    /// <summary>
    /// Checks again at install time, separately from the download-time checks: state must be
    /// Downloaded and the file must exist and pass signature and hash validation.
    /// </summary>
    public async void StartInstallAsync()
    {
        _logger.Information("AutoUpdateManager::StartInstallAsync");

        // skip new version while installer is starting
        if (ServiceState == ServiceState.Started)
        {
            _logger.Information("AutoUpdateManager::StartInstallAsync skip new version -> Installer started");
            return;
        }

        var canApplyRequestedVersion = ServiceState == ServiceState.Downloaded;
        var installerExists = !string.IsNullOrEmpty(InstallerPath) && File.Exists(InstallerPath);
        var isSignValid = installerExists && InstallerValidator.IsSignatureValid(InstallerPath, _logger,
            CodeSignerOrganization);
        var isHashValid = installerExists && InstallerValidator.IsHashValid(InstallerPath, InstallerHash, _logger);

        if (!canApplyRequestedVersion || !installerExists || !isSignValid || !isHashValid)
        {
            // The first failing condition names the error; it goes through HandleInstallCompleted,
            // which leaves any state other than Started unchanged.
            var err = !canApplyRequestedVersion
                ? $"wrong serviceState: '{ServiceState}'"
                : !installerExists
                    ? "installer doesn't exist path:'" + InstallerPath + "'"
                    : !isSignValid
                        ? "signature not valid. Path: '" + InstallerPath + "'"
                        : !isHashValid
                            ? "hash not valid. Path: '" + InstallerPath + "'"
                            : "some other error";

            _logger.Information("AutoUpdateManager::StartInstallAsync -> Skip because " + err);
            HandleInstallCompleted(false, err);
            return;
        }

        // Set before notifying and launching, so requests arriving meanwhile are skipped by the
        // Started checks.
        SetNewServiceState(ServiceState.Started);

        _telemetryService.LogEvent(new ServiceUpdateInstallStartingEvent(InstallerPath, InstallerVersion,
            InstallerUri));
        await _clientMessenger.NotifyAutoUpdateStartingAsync(new Version(InstallerVersion)).ConfigureAwait(false);
        // Runs synchronously on the continuation of the await and can block for minutes while the
        // updater runs.
        BeginInstall(InstallerPath);
    }

    /// <summary>
    /// async void and called without awaiting, so callers continue before the client notification
    /// finishes; exceptions from notifying or from building telemetry events are caught and logged
    /// here.
    /// </summary>
    private async void HandleInstallCompleted(bool success, string errMessage)
    {
        try
        {
            if (success)
            {
                _logger.Warning("AutoUpdateManager App Install launched");
                SetNewServiceState(ServiceState.Started);
                _telemetryService.LogEvent(new ServiceUpdateInstallStartedEvent(InstallerPath,
                    new Version(InstallerVersion)));
                await _clientMessenger.NotifyAutoUpdateStartedAsync().ConfigureAwait(false);
            }
            else
            {
                _logger.Error("AutoUpdateManager App Install encountered an error: " + errMessage);
                // Only Started is rolled back to Downloaded, keeping the validated installer
                // available for another attempt; any other state, such as None after a reset, is
                // kept.
                if (ServiceState == ServiceState.Started)
                {
                    SetNewServiceState(ServiceState.Downloaded);
                }

                await _clientMessenger.NotifyAutoUpdateFailedAsync(errMessage).ConfigureAwait(false);
                _telemetryService.LogEvent(new ServiceUpdateInstallFailedEvent(InstallerPath,
                    new Version(InstallerVersion), errMessage));
            }
        }
        catch (Exception e)
        {
            _logger.Error("AutoUpdateManager::HandleInstallCompleted error " + e.Message);
        }
    }

    public void CleanUpDesktopUpdateTmpFolder()
    {
        // At most three deletion attempts, sleeping 3 seconds after each failed one including the
        // last, so a folder that cannot be removed blocks the caller about 9 seconds plus any
        // process waits.
        var retries = 0;
        var maxRetries = 3;
        while (retries++ < maxRetries && !DeleteDesktopUpdateExeTempPath())
        {
            Thread.Sleep(3000);
        }
    }

    private void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
    {
        _logger.Information("AutoUpdateManager::OnDownloadFileCompleted() file download completed.");
        // A null or replaced _downloader marks this event as coming from a superseded download;
        // handling it would reset the state of the download that replaced it.
        if (sender != _downloader)
        {
            return; // the end of a download that a newer one replaced
        }

        _prevDownloadProgress = 0;
        HandleDownloadCompleted(e.Cancelled, e.Error?.Message ?? string.Empty);
    }

    private void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
    {
        // send notification about downloading progress for every +5% progress
        if (e.ProgressPercentage >= _prevDownloadProgress + 5)
        {
            // The threshold rises one 5-point step per event, not to the current value. Example:
            // prev 0, an event at 12 reports and sets 5; an event at 13 then reports again since
            // 13 >= 10, and sets 10.
            _prevDownloadProgress += 5;
            _logger.Information(
                $"AutoUpdateManager::OnDownloadProgressChanged() Percentage: {e.ProgressPercentage} bytes: {e.ReceivedBytesSize}");
            // Fire-and-forget; the returned task is not awaited.
            _clientMessenger.NotifyUpdateDownloadProgressAsync(e.ProgressPercentage, e.ReceivedBytesSize);
        }
    }

    /// <summary>
    /// Empty: chunk progress events are subscribed and unsubscribed with the others but ignored.
    /// </summary>
    private void OnChunkDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
    {
    }

    private void OnDownloadStarted(object sender, DownloadStartedEventArgs e)
    {
        _logger
            .Information(
                $"AutoUpdateManager::OnDownloadStarted() FileName: {e.FileName} TotalBytesToReceive: {e.TotalBytesToReceive}");
        _clientMessenger.NotifyUpdateDownloadStartedAsync(e.FileName, e.TotalBytesToReceive);
        // Resets the threshold so progress reports restart from 5 percent for this file.
        _prevDownloadProgress = 0;
    }

    private string GetInstallerPathFromUri(string downloadUrl)
    {
        // Takes the text after the last path separator of the URL as the file name. Example: a URL
        // ending in /a/setup.exe yields setup.exe inside DownloadsPath.
        var downloadedFileName = Path.GetFileName(downloadUrl);
        return Path.Combine(_serviceSettings.DownloadsPath, downloadedFileName);
    }

    /// <summary>
    ///     skip downloading installer again if it's already exists
    /// </summary>
    /// <param name="p"></param>
    /// <returns>true if already cached</returns>
    private bool IsInstallerFileCached(DownloadParams p)
    {
        // A valid file also adopts the request: state becomes Downloaded and version, URI, hash
        // and path are recorded and stored. An existing download time is kept, so a restart still
        // reports the original time; only MinValue is replaced with now. Any exception counts as
        // not cached.
        try
        {
            var installerPath = GetInstallerPathFromUri(p.DownloadUrl);
            if (File.Exists(installerPath) && InstallerValidator.IsSignatureValid(installerPath, _logger,
                    CodeSignerOrganization) && InstallerValidator.IsHashValid(installerPath, p.Sha256Hash, _logger))
            {
                SetNewServiceState(ServiceState.Downloaded);
                SetInstallerPath(installerPath);
                _data.InstallerVersion = p.Version;
                _data.InstallerUri = p.DownloadUrl;
                _data.InstallerHash = p.Sha256Hash;
                if (InstallerDownloadTime == DateTime.MinValue)
                {
                    _data.InstallerDownloadTime = DateTime.Now;
                    _logger.Debug(
                        $"AutoUpdateManager::IsInstallerFileCached SetInstallerDownloadTime {InstallerDownloadTime}");
                }

                StoreServiceData();
                _logger.Information(
                    "AutoUpdateManager::IsInstallerFileCached StartDownloadAsync skip -> Installer already downloaded");
                return true;
            }
        }
        catch (Exception e)
        {
            _logger.Error("AutoUpdateManager::IsInstallerFileCached err: " + e.Message);
        }

        return false;
    }


    private bool IsUrlDomainWhitelisted(string url)
    {
        try
        {
            var uri = new Uri(url);
            // Because the suffix starts with a dot, subdomains of the fixed domain pass while the
            // bare domain and hosts that merely end in the same letters fail. An unparsable or
            // relative URL makes new Uri throw and returns false.
            var isWhitelisted = uri.Host.EndsWith(".elrinex.example");
            _logger.Information("AutoUpdateManager::IsUrlFromWhitelistedDomain() - " + (isWhitelisted ? "yes" : "no"));
            return isWhitelisted;
        }
        catch (Exception e)
        {
            _logger.Warning("AutoUpdateManager::IsUrlFromWhitelistedDomain() - invalid url: " + e.Message);
            return false;
        }
    }

    /// <summary>
    ///     Tries to delete the Elrinex.Desktop.Update temp folder
    /// </summary>
    private bool DeleteDesktopUpdateExeTempPath()
    {
        try
        {
            // Returns true when there is nothing to delete; false on any exception or while the
            // scheduler task exists, which makes CleanUpDesktopUpdateTmpFolder try again.
            var desktopUpdateTempFolder = _serviceSettings.DesktopUpdateTempDirectory;
            if (!Directory.Exists(desktopUpdateTempFolder))
            {
                return true;
            }

            _logger.Information("AutoUpdateManager::DeleteDesktopUpdateExeTempPath Deleting 'Elrinex.Desktop.Update': " +
                                desktopUpdateTempFolder);

            // If there are any Elrinex.Desktop.Update processes running, wait until they close before deleting the folder
            var processes = Process.GetProcessesByName(_serviceSettings.DesktopUpdateAppName);
            // Each running updater process is waited on for up to about ten minutes before
            // deletion is attempted.
            foreach (var p in processes)
            {
                WaitForProcessExit(new ProcessWrapper(p));
            }

            // While the named scheduled task exists the folder is left in place.
            if (ExistSchedulerTask())
            {
                _logger.Information(
                    "AutoUpdateManager::DeleteDesktopUpdateExeTempPath skip as scheduler task exist");
                return false;
            }

            Directory.Delete(desktopUpdateTempFolder, true);
            return true;
        }
        catch (Exception e)
        {
            _logger.Error("AutoUpdateManager::DeleteDesktopUpdateExeTempPath Can't delete 'Elrinex.Desktop.Update' " +
                          "Error: " + e.Message);
            return false;
        }
    }

    public bool ExistSchedulerTask()
    {
        using var taskService = new TaskService();

        // Lists only tasks in the root folder and compares names case-insensitively via ToLower.
        // Every listed task, including the match, is disposed before returning, so only whether
        // one was found is used.
        var tasks = taskService.RootFolder.GetTasks().ToList();
        var existingTask = tasks
            .Where(a => a.Name.ToLower() == _serviceSettings.SchedulerTaskName.ToLower()).FirstOrDefault();
        tasks.ForEach(a => a.Dispose());

        return existingTask != null;
    }

    private bool WaitForProcessExit(IProcessWrapper process)
    {
        var retries = 0;
        var maxRetries = 120;
        // Each pass waits 5 seconds. Trace: after 120 timeouts retries is 120; a 121st timeout
        // fails the comparison and leaves retries at 121. The result is true only if the process
        // exited within the first 120 waits, about ten minutes; exiting on the 121st wait still
        // yields false.
        while (!process.WaitForExit(TimeSpan.FromSeconds(5)) && retries++ < maxRetries)
        {
            _logger.Information("AutoUpdateManager Waiting on process: " + process.Id);
        }

        return retries < maxRetries;
    }

    private bool DeleteDownloadedInstaller(string newInstallerPath)
    {
        try
        {
            // Nothing to delete and a path equal to the new installer's (compared
            // case-insensitively) both count as success, the latter keeping the file for reuse.
            // After deleting, the path is cleared in memory only.
            if (!File.Exists(InstallerPath)) return true;
            if (string.Equals(InstallerPath, newInstallerPath, StringComparison.OrdinalIgnoreCase)) return true;
            _logger.Information("AutoUpdateManager Deleting downloaded installer: " + InstallerPath);
            File.Delete(InstallerPath);
            SetInstallerPath(string.Empty);
            return true;
        }
        catch (Exception e)
        {
            // A false result makes StartDownloadAsync abandon the request.
            _logger.Error("AutoUpdateManager Can't delete installer Error: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Changes memory only; callers call StoreServiceData when the change must survive a restart.
    /// </summary>
    private void SetInstallerPath(string newPath)
    {
        _logger.Information("AutoUpdateManager::SetInstallerPath: " + InstallerPath + " => " + newPath);
        _data.InstallerPath = newPath;
    }

    /// <summary>
    /// The only place ServiceState is assigned; every transition is logged with old and new value.
    /// </summary>
    private void SetNewServiceState(ServiceState newState)
    {
        _logger
            .Information($"AutoUpdateManager::SetNewServiceState: '{ServiceState}' -> '{newState}'");
        ServiceState = newState;
    }

    /// <summary>
    ///     Could cancel downloading new one or deleting previous one.
    /// </summary>
    /// <param name="newInstallerPath"></param>
    /// <returns>True if cleanup completed</returns>
    private bool CleanupBeforeApplyNewVersion(string newInstallerPath)
    {
        // Downloading cancels the running transfer; Downloaded deletes the previous installer and
        // returns false if that fails; any other state needs no work. ServiceState is left for the
        // caller to set.
        if (ServiceState == ServiceState.Downloading)
        {
            _logger.Information(
                "AutoUpdateManager Cancel downloading installer as available fresh one/requested other one");
            _downloader = null; // the cancelled download's end must not reset the one that replaces it
            _downloadInterruptTokenSource?.Cancel();
        }
        else if (ServiceState == ServiceState.Downloaded)
        {
            return DeleteDownloadedInstaller(newInstallerPath);
        }

        return true;
    }

    private void StoreActivationMechanism(string activationMechanism)
    {
        // Null or empty values are refused before the registry is opened.
        if (string.IsNullOrEmpty(activationMechanism))
        {
            _logger.Error("AutoUpdateManager::StoreActivationMechanism error, null or empty activationMechanism");
            return;
        }

        try
        {
            // Opens the machine-wide subkey for writing or creates it; this needs write access to
            // HKLM, and any failure is only logged.
            using var elrinexSubKey = Registry.LocalMachine.OpenSubKey(_serviceSettings.RegElrinexSubkey, true) ??
                                    Registry.LocalMachine.CreateSubKey(_serviceSettings.RegElrinexSubkey);
            elrinexSubKey?.SetValue(_serviceSettings.ActivationMechanismRegValueName, activationMechanism,
                RegistryValueKind.String);
            _logger.Information("AutoUpdateManager::StoreActivationMechanism, success, activationMechanism set to " +
                                activationMechanism);
        }
        catch (Exception e)
        {
            _logger.Error("AutoUpdateManager::StoreActivationMechanism err: " + e.Message);
        }
    }

    private void StoreRestartFlag(bool restartRequired)
    {
        try
        {
            using var elrinexSubKey = Registry.LocalMachine.OpenSubKey(_serviceSettings.RegElrinexSubkey, true) ??
                                    Registry.LocalMachine.CreateSubKey(_serviceSettings.RegElrinexSubkey);
            // Stored as the text True or False in a string value, not as a number.
            elrinexSubKey?.SetValue(_serviceSettings.RestartRequiredRegValueName, restartRequired ? "True" : "False",
                RegistryValueKind.String);
            _logger.Debug($"AutoUpdateManager::StoreRestartFlag restartRequired:{restartRequired}");
        }
        catch (Exception e)
        {
            _logger.Error("AutoUpdateManager::StoreRestartFlag err: " + e.Message);
        }
    }

    /// <summary>
    ///     Save info about current state after service restart
    /// </summary>
    private void StoreServiceData()
    {
        try
        {
            using var elrinexSubKey = Registry.LocalMachine.OpenSubKey(_serviceSettings.RegElrinexSubkey, true) ??
                                    Registry.LocalMachine.CreateSubKey(_serviceSettings.RegElrinexSubkey);
            // The whole record is serialized with default System.Text.Json options into one string
            // value; a failed write is only logged, so memory and registry can then differ.
            var str = JsonSerializer.Serialize(_data);
            elrinexSubKey?.SetValue(_serviceSettings.ServiceDataRegValueName, str);
            _logger.Debug($"AutoUpdateManager::StoreServiceData key:{elrinexSubKey != null} {str}");
        }
        catch (Exception e)
        {
            _logger.Error("AutoUpdateManager::StoreServiceData err: " + e.Message);
        }
    }

    /// <summary>
    ///     Load info about current state after service restart
    /// </summary>
    private void LoadServiceData()
    {
        try
        {
            // Opened writable, so the subkey is created here if missing even though only a read
            // follows.
            using var elrinexSubKey = Registry.LocalMachine.OpenSubKey(_serviceSettings.RegElrinexSubkey, true) ??
                                    Registry.LocalMachine.CreateSubKey(_serviceSettings.RegElrinexSubkey);
            // A missing value yields the empty default and leaves _data at its initial empty
            // values; a value of another type fails the cast and lands in the catch.
            var registryValue = (string)elrinexSubKey?.GetValue(_serviceSettings.ServiceDataRegValueName, string.Empty);
            if (string.IsNullOrEmpty(registryValue))
            {
                _logger.Debug("AutoUpdateManager::LoadServiceData can't load previous data");
                return;
            }

            // Malformed JSON throws and is logged below; the JSON literal null deserializes to
            // null. In both cases the previous _data is kept.
            var data = JsonSerializer.Deserialize<Data>(registryValue);
            if (data == null)
            {
                _logger.Debug($"AutoUpdateManager::LoadServiceData can't deserialize previous data: {registryValue}");
                return;
            }

            // Replaced only after a successful parse.
            _data = data;
            _logger.Debug($"AutoUpdateManager::LoadServiceData successfully loaded: {registryValue}");
        }
        catch (Exception e)
        {
            _logger.Error("AutoUpdateManager::LoadServiceData err: " + e.Message);
        }
    }

    /// <summary>
    ///     Restore info about downloaded version after service restart
    /// </summary>
    private void TryRestoreUpdateDownloadedState()
    {
        LoadServiceData();
        // IsInstallerFileCached reads only the URL, hash and version from these parameters.
        var dwParams = new DownloadParams
        {
            Version = _data.InstallerVersion,
            DownloadUrl = _data.InstallerUri,
            Sha256Hash = _data.InstallerHash,
            MaxBytesPerSec = 0,
            WithinScheduledPeriod = false
        };

        // A recorded file that is missing or fails validation, including a download cut off by the
        // restart, resets the record, so such downloads are cleared rather than resumed.
        if (!IsInstallerFileCached(dwParams))
        {
            ResetServiceStateAsync();
        }
    }

    public static void CopyDesktopUpdate(string sourceDir, string destinationDir, bool replaceExisting = true)
    {
        // Copies only top-level files of sourceDir; subfolders are not copied.
        var source = new DirectoryInfo(sourceDir);

        // ✅ Validate source directory
        if (!source.Exists)
            throw new DirectoryNotFoundException("Source directory not found: " + source.FullName);

        // ✅ Always wipe previous copy if overwriting
        if (replaceExisting && Directory.Exists(destinationDir))
            Directory.Delete(destinationDir, true);

        // ✅ Create fresh destination
        Directory.CreateDirectory(destinationDir);

        // ✅ Copy only the requested file types
        List<string> allowedExtensions =
        [
            ".dll",
            ".exe",
            ".json",
            ".config",
            ".ico",
            ".wav"
        ];

        foreach (var file in source.GetFiles())
        {
            // Extension matching is case-sensitive through List.Contains, so .DLL would be
            // skipped; files whose names start with either excluded prefix are left out.
            if (allowedExtensions.Contains(file.Extension) &&
                !file.Name.StartsWith("Telerik") && // ✅ exclude Telerik*
                !file.Name.StartsWith("hdf"))
            {
                var destPath = Path.Combine(destinationDir, file.Name);
                // CopyTo does not overwrite: with replaceExisting false and a file of the same
                // name present, it throws IOException.
                file.CopyTo(destPath);
            }
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                // Drops the downloader reference so later completion events are ignored, and
                // disposes the current source without canceling it; _disposedValue makes repeated
                // calls no-ops.
                _downloader = null;
                _downloadInterruptTokenSource?.Dispose();
            }

            _disposedValue = true;
        }
    }


    /// <summary>
    /// Persisted record; its default values match what ResetServiceStateAsync writes, and
    /// System.Text.Json serializes its public properties.
    /// </summary>
    private class Data
    {
        public string InstallerVersion { get; set; } = string.Empty;

        public string InstallerPath { get; set; } = string.Empty;

        public string InstallerUri { get; set; } = string.Empty;

        public string InstallerHash { get; set; } = string.Empty;

        /// <summary>
        /// MinValue means no accepted download; IsInstallerFileCached replaces only that value with
        /// the current time.
        /// </summary>
        public DateTime InstallerDownloadTime { get; set; } = DateTime.MinValue;
    }
}
