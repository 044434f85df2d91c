/*
 * Runs automatic updates on the client as a state machine held in _internalState. Server config
 * arrives through messenger messages. A version-details request then fetches the download window
 * and file details, and timers start the download inside that window, retry failures and finally
 * force installation. Messenger handlers and background tasks pass their work to
 * _uiDispatcher.BeginInvoke, and every state change goes through SetInternalState, which logs
 * telemetry and sends toast and toggle messages to the UI. _processingConfig and _queuedConfig
 * keep at most one version request outstanding. Download, install, restart and reset are delegated
 * to _autoUpdateClient, whose outcomes come back as messages handled here.
 */
using System.Diagnostics;
using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;

using Microsoft.Win32;

using Elrinex.Desktop.App.Messages;
using Elrinex.Desktop.App.Services;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.AutoUpdate;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Elrinex.Desktop.Common.Rpc.Shared;
using Elrinex.Desktop.Common.Services;
using Elrinex.Desktop.Common.Services.Impl;

using Serilog;

using Task = System.Threading.Tasks.Task;

namespace Elrinex.Desktop.App.ViewModels;

[ObservableRecipient]
public partial class UpdatePageViewModel : ObservableObject, IRecipient<AgentLoginMessage>, IRecipient<AgentDeactivateMessage>,
    IRecipient<AppConfigChangedMessage>,
    IRecipient<UpdateFailedMessage>,
    IRecipient<UpdateStartedMessage>,
    IRecipient<UpdateDownloadCompleteMessage>,
    IRecipient<AutoUpdateRestartNowMessage>,
    IRecipient<AutoUpdateStartInstallMessage>,
    IDisposable
{
    /// <summary>
    /// RetryDownloadTimer_Tick compares the counter before incrementing it. Counter values 0, 1 and
    /// 2 each retry, so a download gets three retries after its first failure before giving up.
    /// </summary>
    private readonly int _maxRetryDownload = 3;
    private readonly IUserContextService _userContext;
    private readonly IAutoUpdateClient _autoUpdateClient;
    private readonly IMachineInfoService _machineInfoService;
    private readonly IAppLaunchManagerService _appLaunchManagerService;
    private readonly IModelService _modelService;
    private readonly IDispatcher _uiDispatcher;
    private readonly IRestApiClient _apiClient;
    private readonly ILogger _logger;
    private readonly IAgentActivationService _agentActivationService;
    private readonly ITelemetryService? _telemetryService;
    private readonly ICommonSettings _commonSettings;

    /// <summary>
    /// Safety margin. A window that does not span midnight counts as open only if at least this
    /// much time is left before its end. The UI also labels the start as tomorrow once less than
    /// this is left.
    /// </summary>
    private readonly TimeSpan _spanBeforeEndTime;
    /// <summary>
    /// Grace period between entering the forced-restart state and the automatic install. It is also
    /// shown to the user as the install time.
    /// </summary>
    private readonly TimeSpan _spanForceUpdateTime;
    /// <summary>
    /// Delay before a failed download in the Downloading state is tried again.
    /// </summary>
    private readonly TimeSpan _spanRetryDownloadTime;

    /// <summary>
    /// The start, retry, grace and period-ended handlers stop their own timer before acting.
    /// DisposeAllTimers stops all five on cancel, on a new response, at window end and on Dispose.
    /// </summary>
    private DispatchTimer? _startDownloadTimer;
    private DispatchTimer? _scheduledPeriodEndedTimer;
    private DispatchTimer? _forceUpdateGraceTimer;
    private DispatchTimer? _retryDownloadTimer;
    private DispatchTimer? _forceUpdateTimer;

    /// <summary>
    /// Last valid version-details response. Its window, URL, hash and throttle drive every download
    /// request and the UI time labels. Null means nothing is scheduled.
    /// </summary>
    private CheckAutoUpdateResponse? _checkUpdResponse;
    private int _retryDownloadCounter;
    /// <summary>
    /// Outcome of the latest download-complete message. It decides which state
    /// ScheduledPeriodEndedTimer_Tick falls back to.
    /// </summary>
    private bool _downloadSuccess;
    /// <summary>
    /// Version and modified time of the last config whose details request got a non-null response.
    /// Comparing against it lets an unchanged config skip the server call. ResetProperties blanks
    /// it, so the next config is always resolved again.
    /// </summary>
    private AutoUpdateConfig _prevConfig = new AutoUpdateConfig();

    /// <summary>
    /// Newest config that arrived while a details request was in flight. It replaces any earlier
    /// queued one and is replayed when the response comes back.
    /// </summary>
    private AutoUpdateConfig? _queuedConfig;

    /// <summary>
    /// Config whose details request is in flight. While it is non-null it acts as a busy flag, so
    /// HandleAppConfigChange queues new configs instead of sending a second request.
    /// </summary>
    private AutoUpdateConfig? _processingConfig;

    /// <summary>
    /// Starts as Disabled, so config changes are ignored until an agent login moves the state to
    /// Unknown.
    /// </summary>
    private AutoUpdateUiState _internalState = AutoUpdateUiState.Disabled;

    /// <summary>
    /// Registers every IRecipient handler with the messenger. It also subscribes to session
    /// switches so a pending-restart prompt can be shown again after unlock.
    /// </summary>
    public UpdatePageViewModel(ILogger logger, IMessenger messenger, IUserContextService userContext,
        IAutoUpdateClient autoUpdateClient, IMachineInfoService machineInfoService,
        IAppLaunchManagerService appLaunchManagerService,
        IModelService modelService, IRestApiClient apiClient, IDispatcher dispatcher, IAgentActivationService agentActivationService,
        ITelemetryService? telemetryService, ICommonSettings commonSettings)
    {
        _userContext = userContext;
        _autoUpdateClient = autoUpdateClient;
        _machineInfoService = machineInfoService;
        _appLaunchManagerService = appLaunchManagerService;
        _modelService = modelService;
        _uiDispatcher = dispatcher;
        _apiClient = apiClient;
        _logger = logger;
        _agentActivationService = agentActivationService;
        _telemetryService = telemetryService;
        _commonSettings = commonSettings;
        Messenger = messenger;
        Messenger.RegisterAll(this);

        _spanBeforeEndTime = TimeSpan.FromMinutes(1);
        _spanForceUpdateTime = TimeSpan.FromMinutes(10);
        _spanRetryDownloadTime = TimeSpan.FromMinutes(3);

        SystemEvents.SessionSwitch += ReceiveSessionSwitch;
    }

    /// <summary>
    /// Login arms the update flow only from Disabled, then applies the agent's auto-update config.
    /// Any later state is kept, so a login during a download does not reset it.
    /// </summary>
    public void Receive(AgentLoginMessage message)
    {
        _logger.Debug("UpdatePageViewModel AgentLoginMessage received.");
        _uiDispatcher.BeginInvoke(() =>
        {
            if (_internalState == AutoUpdateUiState.Disabled)
            {
                SetInternalState(AutoUpdateUiState.Unknown);
            }
            HandleAppConfigChange(message.Agent.AppConfig.AutoUpdate);
        });
    }

    /// <summary>
    /// Deactivation cancels everything and returns to Disabled, which blocks config handling until
    /// the next login.
    /// </summary>
    public void Receive(AgentDeactivateMessage message)
    {
        _logger.Debug("UpdatePageViewModel AgentDeactivateMessage received.");
        _uiDispatcher.BeginInvoke(() =>
        {
            CancelUpdate("AgentDeactivateMessage received", true);
        });
    }

    public void Receive(AppConfigChangedMessage message)
    {
        _logger.Debug("UpdatePageViewModel AppConfigChangedMessage received.");
        _uiDispatcher.BeginInvoke(() =>
        {
            HandleAppConfigChange(message.AppConfig.AutoUpdate);
        });
    }

    /// <summary>
    /// Passing the current state as both previous and new state means ToogleUiOnStateChange never
    /// runs its Disabled-only update check here. Its completed flag therefore stays false.
    /// </summary>
    private void ReceiveSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        if (e.Reason == SessionSwitchReason.SessionUnlock)
        {
            if (_internalState == AutoUpdateUiState.DownloadCompletePendingClientRestart ||
                _internalState == AutoUpdateUiState.DownloadCompleteClientRestartForced)
            {
                _logger.Debug("UpdatePageViewModel::ReceiveSessionSwitch SessionUnlock");
                // kind of resend current state, it will show message as it was unlocked
                ToogleUiOnStateChange(_internalState, _internalState);
            }
        }
    }

    /// <summary>
    /// Decides whether a config needs a server round trip. Example: installed 1.4.0 and an enabled
    /// config with LatestVersion 1.5.0. If version and modified time match _prevConfig, no request
    /// is sent and _processingConfig is cleared. A new modified time sends a request. IsEnabled
    /// false, or LatestVersion equal to 1.4.0, calls CancelUpdate.
    /// </summary>
    private void HandleAppConfigChange(AutoUpdateConfig? config)
    {
        try
        {
            if (config == null)
            {
                _logger.Debug("UpdatePageViewModel HandleAppConfigChange, config is null");
                return;
            }

            if (_agentActivationService.IsAgentOfflineActivated)
            {
                _logger.Debug("UpdatePageViewModel HandleAppConfigChange Skip -> is offline activated");
                return;
            }

            // Installing is excluded so that a config arriving mid-install cannot cancel or
            // reschedule it.
            if (_internalState != AutoUpdateUiState.Disabled && _internalState != AutoUpdateUiState.Installing)
            {
                // if something happens while we process version request, we need to wait
                if (_processingConfig != null)
                {
                    _queuedConfig = config;
                    _logger.Information("UpdatePageViewModel::HandleAppConfigChange new config queued while previous resolving");
                    return;
                }

                // A config taken for processing is the newest one, so any queued config is
                // dropped.
                _queuedConfig = null;
                _processingConfig = config;

                _logger.Debug($"UpdatePageViewModel::HandleAppConfigChange enabled:{_processingConfig.IsEnabled} newCfg:{_processingConfig.LatestVersion}/{_processingConfig.LastModifiedTime} prevVer:{_prevConfig.LatestVersion}/{_prevConfig.LastModifiedTime}");

                bool configEnabled = _processingConfig.IsEnabled && !string.IsNullOrEmpty(_processingConfig.LatestVersion);
                // The && short-circuit keeps new Version from parsing an empty LatestVersion.
                bool latestVerNotEqualLocalVer = configEnabled && new Version(_processingConfig.LatestVersion) != new Version(_machineInfoService.AppVersion);
                bool latestVerIsNew = _processingConfig.LatestVersion != _prevConfig.LatestVersion;
                bool scheduleIsNew = _processingConfig.LastModifiedTime != _prevConfig.LastModifiedTime;

                if (!configEnabled || !latestVerNotEqualLocalVer)
                {
                    CancelUpdate("UpdatePageViewModel::HandleAppConfigChange Update disabled");
                }
                else if (latestVerIsNew || scheduleIsNew)
                {
                    SubmitVersionDetailsRequest(_processingConfig.LatestVersion);
                }
                else
                {
                    // it's the same version and same time window, no need to update and verify on server
                    _processingConfig = null;
                }
            }
        }
        catch (Exception e)
        {
            _logger.Error("UpdatePageViewModel::HandleAppConfigChange with exception " + e.Message + " ");
        }
    }

    /// <summary>
    /// Shared teardown. It clears request bookkeeping and every timer, then picks the resting
    /// state. An install already in progress keeps its state. Only a cancel that is not a
    /// deactivation asks the service to reset its update state, fire-and-forget.
    /// </summary>
    private void CancelUpdate(string reason, bool agentDeactivate = false)
    {
        try
        {
            _logger.Debug("UpdatePageViewModel::CancelUpdate because " + reason);
            ResetProperties();
            DisposeAllTimers();
            if (_internalState == AutoUpdateUiState.Installing)
            {
                _logger.Warning("UpdatePageViewModel::CancelUpdate Can't cancel update, it's already installing...");
            }
            else
            {
                // Unknown keeps the flow armed for the next config, while Disabled waits for a
                // login.
                SetInternalState(agentDeactivate ? AutoUpdateUiState.Disabled : AutoUpdateUiState.Unknown);
            }

            if(!agentDeactivate)
                _ = _autoUpdateClient.ResetServiceStateAsync();
        }
        catch (Exception e)
        {
            _logger.Error("UpdatePageViewModel::HandleAppConfigChange with exception " + e.Message + " ");
        }
    }

    /// <summary>
    /// Blanking _prevConfig makes the next config, even an identical one, go to the server again.
    /// </summary>
    private void ResetProperties()
    {
        _queuedConfig = null;
        _processingConfig = null;
        _checkUpdResponse = null;
        _retryDownloadCounter = 0;
        _downloadSuccess = false;
        _prevConfig.LatestVersion = string.Empty;
        _prevConfig.LastModifiedTime = string.Empty;
    }

    /// <summary>
    /// Runs the HTTP call on the thread pool. It posts back to HandleVersionDetailsResponse through
    /// the dispatcher in both outcomes, with null on failure, so _processingConfig is released
    /// either way.
    /// </summary>
    private void SubmitVersionDetailsRequest(string latestVersion)
    {
        _logger.Information("UpdatePageViewModel::SubmitVersionDetailsRequest version:" + latestVersion);
        string loginId = _userContext.Context.Agent == null ? string.Empty : _userContext.Context.Agent.LoginId;
        // No request is possible without a login id. Clearing _processingConfig here stops later
        // configs from being queued behind a request that never started.
        if (loginId.Length == 0)
        {
            _logger.Error("UpdatePageViewModel::SubmitVersionDetailsRequest can't submit as loginId is empty");
            _processingConfig = null;
            return;
        }

        _ = Task.Run(async () =>
        {
            AuthenticatedApiResult<CheckAutoUpdateResponse>? res = null;
            try
            {
                // The query carries the login, the workspace, the target version and a modelType
                // derived from the selected voice's specialization.
                res = await _apiClient.GetAsync<CheckAutoUpdateResponse>(
                    $"/api/app-updates/app-version-details?api-version={ApiVersionHelper.GetApiVersion("SubmitVersionDetailsRequest")}&loginId={loginId}&workspaceKey={_userContext.Context.WorkspaceKey}&appVersion={latestVersion}&modelType={_commonSettings.SpecializationToFilenameDisplay(_modelService.SelectedVoice.Specialization).ToString()}");

                _uiDispatcher.BeginInvoke(() =>
                {
                    HandleVersionDetailsResponse(res?.ResponseData);
                });
            }
            catch (Exception e)
            {
                _logger.Error("UpdatePageViewModel::SubmitVersionDetailsRequest error: " + e.Message + ", skipping");
                _uiDispatcher.BeginInvoke(() => HandleVersionDetailsResponse(null));
            }
        });
    }

    /// <summary>
    /// Turns today's window into concrete start and end DateTimes and reports whether now lies
    /// inside it. Example with 22:00–02:00, which spans midnight: at 01:00, start moves to
    /// yesterday 22:00 and the result is true. At 23:00, end moves to tomorrow 02:00 and the result
    /// is true. At 12:00, end moves to tomorrow and the result is false.
    /// </summary>
    private bool GetWithinScheduledPeriod(CheckAutoUpdateResponse response, out DateTime startTime, out DateTime endTime)
    {
        startTime = DateTime.Today.Add(TimeSpan.Parse(response.StartTime));
        endTime = DateTime.Today.Add(TimeSpan.Parse(response.EndTime));
        DateTime curTime = DateTime.Now;
        bool isWithinPeriod = false;
        if (endTime < startTime)
        {
            // spans midnight...
            TimeSpan msFromMidnight = curTime - DateTime.Today;
            if (msFromMidnight <= TimeSpan.Parse(response.EndTime))
            {
                // we pass midnight, shift start to yesterday
                startTime -= TimeSpan.FromDays(1);
                isWithinPeriod = true;
            }
            else if (msFromMidnight >= TimeSpan.Parse(response.StartTime))
            {
                // still today, shift end to tomorrow
                endTime += TimeSpan.FromDays(1);
                isWithinPeriod = true;
            }
            else
            {
                // still today, shift end to tomorrow
                endTime += TimeSpan.FromDays(1);
            }
        }
        else
        {
            // For a window that does not span midnight, the end check adds _spanBeforeEndTime.
            // With 01:00–05:00 at 04:59:30 the result is false. The midnight-spanning branch above
            // applies no such margin.
            isWithinPeriod = curTime >= startTime && curTime + _spanBeforeEndTime <= endTime;
        }

        return isWithinPeriod;
    }

    /// <summary>
    /// Applies a details response on the dispatcher. A null _processingConfig means the request was
    /// cancelled meanwhile. A different queued config wins over this response. Otherwise the
    /// response is validated and stored, and scheduling starts at once.
    /// </summary>
    private void HandleVersionDetailsResponse(CheckAutoUpdateResponse? response)
    {
        try
        {
            if (_processingConfig == null)
            {
                _logger.Warning("UpdatePageViewModel::HandleVersionDetailsResponse - ignore, canceled");
                return;
            }

            if (_queuedConfig != null && !_queuedConfig.Equals(_processingConfig))
            {
                _processingConfig = null;
                // The queued config is dispatched again rather than handled inline. With
                // _processingConfig cleared, it will start a fresh request.
                _uiDispatcher.BeginInvoke(() =>
                {
                    HandleAppConfigChange(_queuedConfig);
                });
                _logger.Warning("UpdatePageViewModel::HandleVersionDetailsResponse - ignore, handle queued config");
                return;
            }

            if (_processingConfig != null)
            {
                // A null response leaves _prevConfig blank, so the same config is requested again
                // next time instead of being skipped as unchanged.
                _prevConfig.LatestVersion = response == null ? string.Empty : _processingConfig.LatestVersion;
                _prevConfig.LastModifiedTime = response == null ? string.Empty : _processingConfig.LastModifiedTime;
                _processingConfig = null;
            }

            if(response == null)
            {
                _logger.Warning("UpdatePageViewModel::SubmitVersionDetailsRequest() null received");
                return;
            }

            _logger.Debug($"UpdatePageViewModel::HandleVersionDetailsResponse: v:'{response.Version}', " +
                           $"start:'{response.StartTime}', end:'{response.EndTime}', hash:'{response.Sha256Hash}' " +
                           $"url:'{response.DownloadUrl}' kbps:'{response.NetworkThrottlingSpeedInKbps}'");

            // Both times must parse as TimeSpan here, because GetWithinScheduledPeriod calls
            // TimeSpan.Parse on them later and would throw.
            if (string.IsNullOrEmpty(response.Version) || string.IsNullOrEmpty(response.DownloadUrl) || !TimeSpan.TryParse(response.StartTime, out _) || !TimeSpan.TryParse(response.EndTime, out _))
            {
                CancelUpdate("UpdatePageViewModel::HandleVersionDetailsResponse received response with empty version or time");
                return;
            }

            _checkUpdResponse = response;
            _retryDownloadCounter = 0;
            _downloadSuccess = false;

            // Timers from an earlier response are dropped first. The new schedule is then
            // evaluated by calling the start-download tick directly.
            DisposeAllTimers();
            SetInternalState(AutoUpdateUiState.Scheduled);
            StartDownloadTimer_Tick(null, new EventArgs());
        }
        catch (Exception e)
        {
            _logger.Error("UpdatePageViewModel::HandleVersionDetailsResponse error: " + e.Message + ", skipping");
        }
    }

    /// <summary>
    /// Entry point for every download attempt: the first schedule, the start timer, a retry and the
    /// end of a window. Inside the window it moves to Downloading and arms a timer for the window
    /// end. Outside it, it arms a timer for the next start. Either way the service is asked to
    /// download, with a flag saying whether the window is open.
    /// </summary>
    private void StartDownloadTimer_Tick(object? sender, EventArgs e)
    {
        bool withinScheduledPeriod;
        try
        {
            StartDownloadTimer_Dispose();

            // Only the three states that wait on a download may proceed. A cancelled or installing
            // flow stops here without arming a timer.
            if (_checkUpdResponse == null ||
                (_internalState != AutoUpdateUiState.Scheduled &&
                 _internalState != AutoUpdateUiState.DownloadCompletePendingUpdateWindow &&
                 _internalState != AutoUpdateUiState.Downloading))
            {
                _logger.Debug($"UpdatePageViewModel::StartDownloadTimer Can't check download settings, response is null or wrong state:{_internalState}");
                return;
            }

            withinScheduledPeriod = GetWithinScheduledPeriod(_checkUpdResponse, out DateTime curStartTime, out DateTime curEndTime);

            _logger.Debug($"UpdatePageViewModel::StartDownloadTimer_Tick withinScheduledPeriod:{withinScheduledPeriod}");

            if (withinScheduledPeriod)
            {
                SetInternalState(AutoUpdateUiState.Downloading);

                ScheduledPeriodEndedTimer_Dispose();
                // The delay is the time left until the window's resolved end, which may be
                // tomorrow for a window spanning midnight.
                _scheduledPeriodEndedTimer = new DispatchTimer(curEndTime - DateTime.Now, ScheduledPeriodEndedTimer_Tick, false);
                _scheduledPeriodEndedTimer?.Start();
            }
            else
            {
                // Example: window 02:00–04:00 checked at 10:00. Today's 02:00 is past, so the
                // delay is 02:00 + 24 h − 10:00 = 16 h. Checked at 01:00, the delay is 1 h.
                TimeSpan delay = curStartTime > DateTime.Now
                        ? curStartTime - DateTime.Now
                        : curStartTime + TimeSpan.FromHours(24) - DateTime.Now;

                _startDownloadTimer = new DispatchTimer(delay, StartDownloadTimer_Tick, false);
                _startDownloadTimer?.Start();
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    // NetworkThrottlingSpeedInKbps is multiplied by 1000, so 500 becomes a
                    // MaxBytesPerSec of 500000.
                    DownloadParams request = new DownloadParams()
                    {
                        Version = _checkUpdResponse.Version,
                        DownloadUrl = _checkUpdResponse.DownloadUrl,
                        Sha256Hash = _checkUpdResponse.Sha256Hash,
                        MaxBytesPerSec = _checkUpdResponse.NetworkThrottlingSpeedInKbps * 1000,
                        WithinScheduledPeriod = withinScheduledPeriod
                    };

                    await _autoUpdateClient.StartDownloadAsync(request);
                }
                catch (Exception e)
                {
                    _logger.Error("UpdatePageViewModel::StartDownloadTimer_Tick error: " + e.Message);
                }
            });

        }
        catch (Exception ex)
        {
            _logger.Error("UpdatePageViewModel::StartDownloadTimer_Tick error: " + ex.Message);
        }
    }

    /// <summary>
    /// Reacts to the service's download result. A success in Scheduled, meaning outside the window,
    /// waits as DownloadCompletePendingUpdateWindow. In Downloading, a success installs at once,
    /// forces a restart or asks for one, and then arms the force timer. A failure in Downloading
    /// schedules a retry. In other states only _downloadSuccess changes.
    /// </summary>
    public void Receive(UpdateDownloadCompleteMessage message)
    {
        _logger.Information("UpdatePageViewModel::DownloadComplete " +
                            (message.IsCancelled ? "IsCancelled" : string.Empty) + " " +
                            (message.ErrorMessage.Length != 0 ? message.ErrorMessage : string.Empty));

        _uiDispatcher.BeginInvoke(() =>
        {
            try
            {
                _downloadSuccess = message.ErrorMessage.Length == 0 && !message.IsCancelled;
                if (_downloadSuccess && _internalState == AutoUpdateUiState.Scheduled)
                {
                    SetInternalState(AutoUpdateUiState.DownloadCompletePendingUpdateWindow);
                }
                else if (_internalState == AutoUpdateUiState.Downloading)
                {
                    if (_downloadSuccess)
                    {
                        // If the app was auto-launched and its process started at most 2 minutes
                        // ago, the update installs without prompting. A process started 90 s ago
                        // qualifies; one started 3 minutes ago does not.
                        TimeSpan procInterval = DateTime.Now - Process.GetCurrentProcess().StartTime;
                        if (_appLaunchManagerService.IsAutoLaunched() && procInterval.TotalMinutes <= 2)
                        {
                            _logger.Warning($"UpdatePageViewModel::DownloadComplete App has been autolaunched - start install update automatically, " +
                                            $"app started at {Process.GetCurrentProcess().StartTime.ToUniversalTime()}");
                            SetInternalState(AutoUpdateUiState.DownloadCompletePendingClientRestart);
                            TriggerStartInstall(AutoUpdateTriggerReason.AutoLaunch);
                        }
                        else if (CheckForceUpdateCondition(message.DownloadTime))
                        {
                            HandleForceUpdateState();
                        }
                        else
                        {
                            SetInternalState(AutoUpdateUiState.DownloadCompletePendingClientRestart);
                        }
                        // Runs after all three success branches. Once HandleForceUpdateState has
                        // created the grace timer, this call returns early.
                        SetTimerForForceUpdate(message.DownloadTime);
                    }
                    else
                    {
                        RetryDownloadTimer_Dispose();
                        _retryDownloadTimer = new DispatchTimer(_spanRetryDownloadTime, RetryDownloadTimer_Tick, false);
                        _retryDownloadTimer?.Start();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Information("UpdatePageViewModel::DownloadComplete failed with " + e.Message);
            }
        });
    }

    /// <summary>
    /// Enters the forced-restart state, ends the window timer and starts the grace countdown, whose
    /// tick installs automatically.
    /// </summary>
    private void HandleForceUpdateState()
    {
        SetInternalState(AutoUpdateUiState.DownloadCompleteClientRestartForced);
        ScheduledPeriodEndedTimer_Dispose();
        _forceUpdateGraceTimer = new DispatchTimer(_spanForceUpdateTime, ForceUpdateGraceTimer_Tick, false);
        _forceUpdateGraceTimer?.Start();
    }

    /// <summary>
    /// Retries only while still Downloading with a stored response. A window end or a cancel in
    /// between turns the retry into a no-op.
    /// </summary>
    private void RetryDownloadTimer_Tick(object? sender, EventArgs e)
    {
        RetryDownloadTimer_Dispose();

        _logger.Information($"UpdatePageViewModel::RetryDownloadTimer_Tick  _retryDownloadCounter:{_retryDownloadCounter}");

        if (_checkUpdResponse == null || _internalState != AutoUpdateUiState.Downloading)
        {
            return;
        }

        if (_retryDownloadCounter++ < _maxRetryDownload)
        {
            StartDownloadTimer_Tick(sender, e);
        }
        else
        {
            _logger.Information($"UpdatePageViewModel::RetryDownloadTimer_Tick can't download");
        }
    }

    /// <summary>
    /// At window end all timers stop, including a pending retry. The state falls back according to
    /// whether a download succeeded, and the retry budget is refilled before the next window is
    /// scheduled.
    /// </summary>
    private void ScheduledPeriodEndedTimer_Tick(object? sender, EventArgs e)
    {
        _logger.Information("UpdatePageViewModel::ScheduledPeriodEndedTimer_Tick");
        DisposeAllTimers();
        SetInternalState(_downloadSuccess ? AutoUpdateUiState.DownloadCompletePendingUpdateWindow : AutoUpdateUiState.Scheduled);
        _retryDownloadCounter = 0;
        StartDownloadTimer_Tick(null, new EventArgs());
    }

    /// <summary>
    /// True when the download has a date in the past that is at least ForceUpdateDays old. With
    /// ForceUpdateDays 7, a download 8 days ago gives true and one 6 days ago gives false.
    /// DateTime.MinValue means no date and gives false.
    /// </summary>
    private bool CheckForceUpdateCondition(DateTime downloadTime)
    {
        bool condition = _checkUpdResponse != null &&
                            downloadTime != DateTime.MinValue &&
                            DateTime.Now > downloadTime &&
                            (DateTime.Now - downloadTime) >= TimeSpan.FromDays(_checkUpdResponse.ForceUpdateDays);
        _logger.Information($"UpdatePageViewModel::CheckForceUpdateCondition: {condition}");

        return condition;
    }

    /// <summary>
    /// Arms a timer for the moment the download turns ForceUpdateDays old. With ForceUpdateDays 7
    /// and a download 5 days ago, the timer runs for 2 days. An older download gives a timeout that
    /// is zero or negative, so no timer is set; CheckForceUpdateCondition handles that case.
    /// </summary>
    private void SetTimerForForceUpdate(DateTime downloadTime)
    {
        if (_forceUpdateGraceTimer != null)
        {
            // timer event has already happened
            _logger.Information("UpdatePageViewModel::SetTimerForForceUpdate returning as force update grace timer is already running");
            return;
        }
        TimeSpan forceUpdateTimeout = TimeSpan.Zero;
        if (_checkUpdResponse != null && downloadTime != DateTime.MinValue && DateTime.Now > downloadTime)
        {
            forceUpdateTimeout = (downloadTime + TimeSpan.FromDays(_checkUpdResponse.ForceUpdateDays)) - DateTime.Now;
        }

        if (forceUpdateTimeout > TimeSpan.Zero)
        {
            ForceUpdateTimer_Dispose();
            _forceUpdateTimer = new DispatchTimer(forceUpdateTimeout, ForceUpdateTimer_Tick, false);
            _forceUpdateTimer?.Start();
            _logger.Information($"UpdatePageViewModel::SetTimerForForceUpdate at {DateTime.Now + forceUpdateTimeout}");
        }
        else
        {
            _logger.Information($"UpdatePageViewModel::SetTimerForForceUpdate not required");
        }
    }

    /// <summary>
    /// Reached while a download-complete state is waiting. It switches to the forced state and
    /// starts the grace countdown.
    /// </summary>
    private void ForceUpdateTimer_Tick(object? sender, EventArgs e)
    {
        _logger.Information("UpdatePageViewModel::ForceUpdateTimer_Tick");
        HandleForceUpdateState();
    }

    /// <summary>
    /// Grace period over. The install is triggered with reason Forced and proceeds only if the
    /// state is still one of the two restart-pending states.
    /// </summary>
    private void ForceUpdateGraceTimer_Tick(object? sender, EventArgs e)
    {
        _logger.Information("UpdatePageViewModel::ForceUpdateGraceTimer_Tick");
        ForceUpdateGraceTimer_Dispose();
        TriggerStartInstall(AutoUpdateTriggerReason.Forced);
    }

    /// <summary>
    /// A failed install returns to Unknown, which also resets properties, so the next config starts
    /// the cycle again.
    /// </summary>
    public void Receive(UpdateFailedMessage message)
    {
        _logger.Information("UpdatePageViewModel::UpdateFailedMessage: " + message.ErrorText);
        _uiDispatcher.BeginInvoke(() =>
        {
            if (_internalState == AutoUpdateUiState.Installing)
            {
                SetInternalState(AutoUpdateUiState.Unknown);
            }
        });
    }

    /// <summary>
    /// The service's start signal closes the app only when this side had asked to install.
    /// </summary>
    public void Receive(UpdateStartedMessage message)
    {
        _logger.Information("UpdatePageViewModel::UpdateStartedMessage - shutdown application [!!!]");
        _uiDispatcher.BeginInvoke(() =>
        {
            if (_internalState == AutoUpdateUiState.Installing)
            {
                Application.Current.Shutdown();
            }
        });
    }

    /// <summary>
    /// The restart is delegated to the service on a background task.
    /// </summary>
    public void Receive(AutoUpdateRestartNowMessage message)
    {
        TriggerRestartMachine();
    }

    public void Receive(AutoUpdateStartInstallMessage message)
    {
        TriggerStartInstall(message.Reason);
    }

    /// <summary>
    /// Only the two restart-pending states may install. Installing is set before the background
    /// work, so repeated triggers are ignored and HandleAppConfigChange stops reacting. Telemetry
    /// and the install call run on a background task, fire-and-forget.
    /// </summary>
    public void TriggerStartInstall(AutoUpdateTriggerReason reason)
    {
        _logger.Information($"UpdatePageViewModel::TriggerStartInstall internalState:{_internalState}");
        if (_internalState == AutoUpdateUiState.DownloadCompletePendingClientRestart ||
            _internalState == AutoUpdateUiState.DownloadCompleteClientRestartForced)
        {
            SetInternalState(AutoUpdateUiState.Installing);
            _ = Task.Run(() =>
            {
                _telemetryService?.LogEvent(new AutoUpdateTriggerEvent(reason));
                _ = _autoUpdateClient.StartInstallAsync();
            });
        }
    }

    public void TriggerRestartMachine()
    {
        _logger.Information("UpdatePageViewModel::TriggerRestartMachine ask service to restart[!!!]");
        _ = Task.Run(() =>
        {
            _ = _autoUpdateClient.RestartMachineAsync();
        });
    }

    /// <summary>
    /// Stores the running version in the registry and reports an update only when a different,
    /// non-empty version was stored before. Stored 1.4.0 with 1.5.0 running: stores 1.5.0 and
    /// returns true, and a second call returns false. With nothing stored, it stores the version
    /// and returns false.
    /// </summary>
    private bool AppHasBeenUpdated()
    {
        string prevAppVersion = RegSettings.GetValue(string.Empty, "PrevAppVersion");
        string curAppVersion = _machineInfoService.AppVersion;
        if (prevAppVersion == curAppVersion)
        {
            return false;
        }

        RegSettings.SetValue(curAppVersion, "PrevAppVersion");

        return prevAppVersion.Length != 0;
    }

    /// <summary>
    /// Reads the restart-required flag. When it is set, the service is asked in the background to
    /// clear it, so a later check reads false.
    /// </summary>
    private bool IsRestartRequired()
    {
        bool restartRequired = RegSettings.GetHklmBoolValue(false, "RestartRequired");
        if(restartRequired)
        {
            _logger.Information("UpdatePageViewModel::IsRestartRequired clear saved restart flag");
            _ = Task.Run(() =>
            {
                _autoUpdateClient.ClearRestartFlag();
            });
        }
        return restartRequired;
    }

    /// <summary>
    /// Single gate for state changes; setting the current state again only logs. Entering Unknown
    /// clears request and download bookkeeping. Telemetry is sent before the UI messages are
    /// queued.
    /// </summary>
    private void SetInternalState(AutoUpdateUiState newState)
    {
        _logger.Information($"UpdatePageViewModel::SetInternalState: {_internalState} -> {newState} ");
        if (newState != _internalState)
        {
            AutoUpdateUiState prevState = _internalState;
            _internalState = newState;

            if(newState == AutoUpdateUiState.Unknown)
            {
                ResetProperties();
            }

            SendTelemetryOnStateChange(newState);
            ToogleUiOnStateChange(prevState, newState);
        }
    }

    /// <summary>
    /// Builds the toast and toggle messages on the dispatcher. The update-completed check runs only
    /// when leaving Disabled, which happens after login. The toast is shown for the three
    /// download-complete states and for Unknown right after an update; every other state cancels
    /// it.
    /// </summary>
    private void ToogleUiOnStateChange(AutoUpdateUiState prevState, AutoUpdateUiState newState)
    {
        _uiDispatcher.BeginInvoke(() =>
        {
            string timeWindowStart = "-:-";
            string timeWindowEnd = "-:-";
            bool completed = prevState == AutoUpdateUiState.Disabled && AppHasBeenUpdated();
            bool restartNeeded = completed && IsRestartRequired();

            if (_checkUpdResponse != null)
            {
                GetWithinScheduledPeriod(_checkUpdResponse, out DateTime curStartTime, out DateTime curEndTime);

                // Once less than _spanBeforeEndTime is left before the window's end, the shown
                // start refers to the next window, so it is marked as tomorrow.
                timeWindowStart = DateTime.Now + _spanBeforeEndTime < curEndTime ?
                    curStartTime.ToShortTimeString() :
                    curStartTime.ToShortTimeString() + " (tomorrow)";

                timeWindowEnd = curEndTime.ToShortTimeString();
            }

            if (newState == AutoUpdateUiState.DownloadCompleteClientRestartForced)
            {
                // In the forced state the start label becomes the time the grace timer will
                // install, which is now plus _spanForceUpdateTime.
                timeWindowStart = (DateTime.Now + _spanForceUpdateTime).ToShortTimeString();
            }

            _logger.Debug($"UpdatePageViewModel::SetInternalState raise AutoUpdateToggleUiMessage " +
                          $"s:'{newState}', start:'{timeWindowStart}', end:'{timeWindowEnd}', hasBeenUpd:'{completed}', restart:'{restartNeeded}'");

            if ((newState == AutoUpdateUiState.Unknown && completed) ||
                newState == AutoUpdateUiState.DownloadCompletePendingClientRestart ||
                newState == AutoUpdateUiState.DownloadCompletePendingUpdateWindow ||
                newState == AutoUpdateUiState.DownloadCompleteClientRestartForced)
            {
                Messenger.Send(new AutoUpdateToastUiShowMessage());
            }
            else
            {
                Messenger.Send(new AutoUpdateToastUiCancelMessage());
            }

            Messenger.Send(new AutoUpdateToggleUiMessage(newState, timeWindowStart, timeWindowEnd, completed,
                restartNeeded));
        });
    }

    /// <summary>
    /// Only the three download-complete states log a telemetry event, tagged with the offered
    /// version when a response is held.
    /// </summary>
    private void SendTelemetryOnStateChange(AutoUpdateUiState newState)
    {
        switch (newState)
        {
            case AutoUpdateUiState.DownloadCompletePendingUpdateWindow:
                _telemetryService?.LogEvent(new AutoUpdateAppUIEvent(AutoUpdateUIEventType.PendingRestartScheduled, _checkUpdResponse?.Version));
                break;

            case AutoUpdateUiState.DownloadCompletePendingClientRestart:
                _telemetryService?.LogEvent(new AutoUpdateAppUIEvent(AutoUpdateUIEventType.PendingRestart, _checkUpdResponse?.Version));
                break;

            case AutoUpdateUiState.DownloadCompleteClientRestartForced:
                _telemetryService?.LogEvent(new AutoUpdateAppUIEvent(AutoUpdateUIEventType.ForcedRestart, _checkUpdResponse?.Version));
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Releases the timers when called through Dispose.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            DisposeAllTimers();
        }
    }

    #region timer related methods
    /// <summary>
    /// Stops and detaches all five timers.
    /// </summary>
    private void DisposeAllTimers()
    {
        StartDownloadTimer_Dispose();
        ScheduledPeriodEndedTimer_Dispose();
        RetryDownloadTimer_Dispose();
        ForceUpdateGraceTimer_Dispose();
        ForceUpdateTimer_Dispose();
    }

    private void StartDownloadTimer_Dispose()
    {
        if (_startDownloadTimer != null)
        {
            _startDownloadTimer?.Stop();
            _startDownloadTimer.Tick -= StartDownloadTimer_Tick;
            _startDownloadTimer.Dispose();
        }
    }
    private void ScheduledPeriodEndedTimer_Dispose()
    {
        if (_scheduledPeriodEndedTimer != null)
        {
            _scheduledPeriodEndedTimer?.Stop();
            _scheduledPeriodEndedTimer.Tick -= ScheduledPeriodEndedTimer_Tick;
            _scheduledPeriodEndedTimer.Dispose();
        }
    }

    /// <summary>
    /// Nulling the field matters here: SetTimerForForceUpdate treats a non-null
    /// _forceUpdateGraceTimer as a grace countdown already running.
    /// </summary>
    private void ForceUpdateGraceTimer_Dispose()
    {
        if (_forceUpdateGraceTimer != null)
        {
            _forceUpdateGraceTimer?.Stop();
            _forceUpdateGraceTimer.Tick -= ForceUpdateGraceTimer_Tick;
            _forceUpdateGraceTimer.Dispose();
            _forceUpdateGraceTimer = null;
        }
    }

    private void ForceUpdateTimer_Dispose()
    {
        if (_forceUpdateTimer != null)
        {
            _forceUpdateTimer?.Stop();
            _forceUpdateTimer.Tick -= ForceUpdateTimer_Tick;
            _forceUpdateTimer.Dispose();
        }
    }

    private void RetryDownloadTimer_Dispose()
    {
        if (_retryDownloadTimer != null)
        {
            _retryDownloadTimer?.Stop();
            _retryDownloadTimer.Tick -= RetryDownloadTimer_Tick;
            _retryDownloadTimer.Dispose();
        }
    }
    #endregion

    #region IDisposable
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
