/*
 * Runs the agent activation flow as a state machine. Public entry points (user key, auto user,
 * single sign-on, install-provisioning notice, the answer to the "already active elsewhere"
 * prompt) and the offline retry timer all call ChangeState. ChangeState posts each transition to
 * _threadDispatcher, looks up the state's handler and runs it. Handlers call the backend through
 * ActivateAsync, IsAgentActivatedAsync and IAgentService, write the result into the user context,
 * and send UI updates through the messenger. Two volatile flags link the parts: one marks an
 * activation chain in progress, the other a deactivation. They delay new initiation states and
 * make the deactivate methods wait, so logout and login never interleave.
 */
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Elrinex.Desktop.App.Helpers;
using Elrinex.Desktop.App.Messages;
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Extensions;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.Authorization;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Elrinex.Desktop.Common.Models.UserContext;
using Elrinex.Desktop.Common.Services;
using Elrinex.Desktop.Common.Services.Impl;
using LogContext = Serilog.Context.LogContext;

namespace Elrinex.Desktop.App.Services.Impl;

/// <summary>
///   Dynamic state machine for activating an agent.
///   The agent can be activated with an <see cref="ActivationMechanism.UserKey" /> or <see cref="ActivationMechanism.AutoUser" />
///   the <see cref="CurrentActivationMechanism" /> can also change based on backend server response.
///   The actual sequence in which the activation occurs is based on one or more of the listed execution conditions:
///   • Activation mechanism & whether a user is locally cached or not
///   • Server unreachable/ron't reach
///   • Was the machine that we are checking last activated on, this one or differet
///   • etc.
/// </summary>
public class AgentActivationService : IAgentActivationService, IDisposable
{
    /// <summary>
    /// Used as the message of SingleSignOnFailedException when the login result lacks a profile
    /// user id, metadata or any user id. Also used as the notification text when the signed-in user
    /// type is rejected for this app.
    /// </summary>
    private const string ServerSSOConfigErrMsg = "Invalid SSO configuration";
    private readonly IUserContextService _userContext;
    private readonly IThreadDispatcher _threadDispatcher;
    private readonly Serilog.ILogger _logger;
    private readonly IAgentWorkspaceConfigurationHelper _agentWorkspaceConfigService;
    private readonly IMessenger _messenger;
    private readonly ITelemetryService _telemetryService;
    private readonly IWindowsUserProfileService _windowsUserProfileService;
    private readonly IAgentService _agentService;
    private readonly ICommonSettings _commonSettings;
    private readonly IMachineInfoService _machineInfoService;
    private readonly IOfflineActivationCachingService _offlineActivationCachingService;
    private readonly IAppLaunchManagerService _launchManagerService;
    private readonly ISynthesisAvailabilityService _synthesisAvailabilityService;
    private readonly IDispatcher _uiDispatcher;
    private readonly ICompatibilityService _compatibilityService;
    private readonly ISingleSignOnService _singleSignOnService;
    private readonly IOfflineActivationTimerService _offlineActvationTimerService;
    private readonly IRpcConnectionManager _rpcConnectionManager;
    /// <summary>
    /// Set by ChangeState when it enters a member of InitiationStates. Cleared when the handler of
    /// a TerminalStates member runs, or earlier by handlers that hand off to another initiation
    /// state. While it is true, ChangeState re-posts initiation states and
    /// DeactivateAsync/ForceDeactivate wait and retry. It is volatile because posted delegates and
    /// Task.Run continuations read it.
    /// </summary>
    private volatile bool _isActivationInProgress;
    /// <summary>
    /// Stays Both until ActivateAsync copies response.ProductType or IsUserTypeValidForCurrentApp
    /// maps an SSO role onto a product. OnEnterProductTypeMismatchExceptionState reads it to decide
    /// which installed application to launch.
    /// </summary>
    private ProductType _productTypeFromBackend = ProductType.Both;
    /// <summary>
    /// True while DeactivateAsync or ForceDeactivate runs, and also after
    /// SetFlagsForOfflineDeactivation. ChangeState re-posts any initiation state every 100 ms until
    /// it clears, so a login requested during a logout runs only after the logout finishes.
    /// </summary>
    private volatile bool _isDeactivationInProgress;
    /// <summary>
    /// Together with _agentUserId and _auth0UserId this holds the identity of the activation
    /// currently being attempted. ActivateAsync joins the workspace key and user id into the
    /// license key. FlushActivatedUserAndResetServices resets all three to empty.
    /// </summary>
    private string _workspaceKey = string.Empty;
    private string _agentUserId = string.Empty;
    private string _auth0UserId = string.Empty;
    /// <summary>
    /// Null until an online or offline activation stores an agent, and set back to null by
    /// FlushActivatedUserAndResetServices. DeactivateAsync and OnEnterOnlineActivatedState treat
    /// null as a failure.
    /// </summary>
    private AgentInfo? _currentAgent;
    private ActivationState _activationState;
    private ActivationMechanism _currentActivationMechanism = ActivationMechanism.Unknown;
    /// <summary>
    /// True until the first UpdateUIOnActivateStateChanged call clears it. It decides whether an
    /// SSO mechanism counts as a fallback, and whether an Unknown mechanism raises a "Could not
    /// reach the server" notification.
    /// </summary>
    private bool _firstLaunch = true;
    /// <summary>
    /// Set by the OfflineActivated handler. It stays true while background online retries pass
    /// through other states, which is why IsAgentActivated checks it. FlushOfflineActivationTimers
    /// clears it on online activation and FlushActivatedUserAndResetServices clears it on
    /// deactivation.
    /// </summary>
    private bool _isCurrentSessionOfflineActivated;
    /// <summary>
    /// Set to true only after an online activation from the cached context. Reported to the main
    /// window in AgentLoginMessage.
    /// </summary>
    private bool _hasAgentAutoLoggedIn;
    /// <summary>
    /// Entering any of these three states starts an activation chain. ChangeState delays them while
    /// an activation or deactivation is running, and drops them once the state is OnlineActivated.
    /// </summary>
    private static readonly HashSet<ActivationState> InitiationStates = new()
    {
        ActivationState.InitiateOfflineActivation,
        ActivationState.InitiateNewUserActivation,
        ActivationState.InitiateCachedContextActivation
    };

    /// <summary>
    /// States at which a chain stops or waits on the user. After the handler for one of them runs,
    /// ChangeState clears _isActivationInProgress. ErrorOnOnlineActivation,
    /// ProductTypeMismatchException and CancelOnActivatedMachineFound are not in this set, so
    /// entering them leaves the flag as it was.
    /// </summary>
    private static readonly HashSet<ActivationState> TerminalStates = new()
    {
        ActivationState.OfflineActivated,
        ActivationState.OnlineActivated,
        ActivationState.DeactivatedNoRetry,
        ActivationState.WaitingOnUserInput,
        ActivationState.Deactivated
    };

    /// <summary>
    /// Only the "delaying state change" log in ChangeState uses this throttle. A deferral loop that
    /// re-posts every 100 ms therefore writes about one line per 5 s instead of about 50.
    /// </summary>
    private static readonly TimeSpan LogThrottleTime = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Static, so all instances of the service share the throttle timestamp.
    /// </summary>
    private static DateTime _lastLogTime = DateTime.MinValue;
    /// <summary>
    /// Filled once in the constructor and read by ChangeState. Each lambda reads instance fields
    /// when it runs, not when the dictionary is built.
    /// </summary>
    private Dictionary<ActivationState, Action>? _stateHandlers;
    /// <summary>
    /// Shared by DeactivateAsync and ForceDeactivate, and reset to 0 at the end of either one. This
    /// caps their combined waiting for an in-progress activation at 100 retries.
    /// </summary>
    private int _waitingForDeactivateRetryCount;
    private bool _disposed;

    public AgentActivationService(IUserContextService context, Serilog.ILogger logger,
        IThreadDispatcher threadDispatcher, IAgentWorkspaceConfigurationHelper agentWorkspaceConfigurationHelper,
        IMessenger messenger,
        ITelemetryService telemetryService, IWindowsUserProfileService windowsUserProfileService,
        IAgentService agentService,
        ICommonSettings commonSettings,
        IMachineInfoService machineInfoService,
        IOfflineActivationCachingService offlineActivationCachingService,
        IOfflineActivationTimerService offlineActvationTimerService,
        IAppLaunchManagerService appLaunchManagerService,
        ISynthesisAvailabilityService synthesisAvailabilityService,
        IDispatcher dispatcher,
        ISingleSignOnService singleSignOnService,
        ICompatibilityService compatibilityService,
        IRpcConnectionManager rpcConnectionManager)
    {
        _userContext = context;
        _logger = logger;
        _threadDispatcher = threadDispatcher;
        _agentWorkspaceConfigService = agentWorkspaceConfigurationHelper;
        _messenger = messenger;
        _telemetryService = telemetryService;
        _windowsUserProfileService = windowsUserProfileService;
        _agentService = agentService;
        _commonSettings = commonSettings;
        _machineInfoService = machineInfoService;
        _offlineActivationCachingService = offlineActivationCachingService;
        _offlineActvationTimerService = offlineActvationTimerService;
        _launchManagerService = appLaunchManagerService;
        _synthesisAvailabilityService = synthesisAvailabilityService;
        _uiDispatcher = dispatcher;
        _compatibilityService = compatibilityService;
        _singleSignOnService = singleSignOnService;
        _rpcConnectionManager = rpcConnectionManager;
        // Each tick of the offline timer calls OnCheckOnlineActivation, which retries online
        // activation. Dispose(true) removes this handler.
        _offlineActvationTimerService.TimerTicked += OnCheckOnlineActivation;
        // Built before any public method can call ChangeState, because ChangeState only logs an
        // error when a state has no handler.
        InitializeStateHandlerDictionary();
    }

    /// <inheritdoc />
    public AgentInfo? CurrentAgent
    {
        // Assigning CurrentAgent replaces the stored agent directly. No state change and no
        // context update happen.
        get => _currentAgent;
        set => _currentAgent = value;
    }

    /// <inheritdoc />
    public ActivationState CurrentState
    {
        // The setter writes the field without running a handler or touching the in-progress flags.
        // Only ChangeState runs state handlers.
        get => _activationState;
        set => _activationState = value;
    }

    /// <inheritdoc />
    public bool IsAgentOfflineActivated
    {
        // The setter changes only the session flag. It does not start or stop the offline retry
        // timer.
        get => _isCurrentSessionOfflineActivated;
        set => _isCurrentSessionOfflineActivated = value;
    }

    /// <inheritdoc />
    public bool IsAgentActivated => _isCurrentSessionOfflineActivated ||
                                    CurrentState is ActivationState.OnlineActivated or ActivationState.OfflineActivated;

    /// <inheritdoc />
    public ActivationMechanism CurrentActivationMechanism
    {
        get => _currentActivationMechanism;
        set => _currentActivationMechanism = value;
    }

    /// <inheritdoc />
    public async Task DeactivateAsync(string logoutReason)
    {
        // All deactivation work runs inside a delegate posted to the same _threadDispatcher that
        // ChangeState uses.
        await _threadDispatcher.Post(async () =>
        {
            // While an activation chain is running, this waits up to 100 retries 500 ms apart
            // (about 50 s). After that it deactivates even if the flag is still set.
            if (_isActivationInProgress && _waitingForDeactivateRetryCount < 100)
            {
                _logger.Information(
                    $"AgentActivationService.DeactivateAsync() Waiting for activation to complete..., retry count {_waitingForDeactivateRetryCount + 1}");
                // The retry is started in the background and this invocation returns without
                // deactivating. The actual deactivation happens in a later call of
                // DeactivateAsync.
                Task.Run(async () =>
                {
                    _waitingForDeactivateRetryCount++;
                    Task.Delay(500).Wait();
                    await DeactivateAsync(logoutReason);
                });
                return;
            }

            try
            {
                _logger.Information("AgentActivationService.DeactivateAsync() isDeactivationInProgress is true");
                // The flag is set before the backend call so that ChangeState holds back any
                // initiation state posted while the call is in flight.
                _isDeactivationInProgress = true;
                _logger.Information("AgentActivationService.DeactivateAsync()");
                // The UI update and AgentDeactivateMessage go out before the backend request, so
                // the UI reacts even when the request fails.
                UpdateUIOnActivateStateChanged("DeactivateAsync");
                DispatchToUI(() => _messenger.Send<AgentDeactivateMessage>());
                // Any throw in this block is caught below. The finally block still clears local
                // state and moves to DeactivatedNoRetry, so the local logout happens whatever the
                // backend answers.
                if (_currentAgent is null) throw new AgentDeactivateFailedException("Invalid AgentId");
                _logger.Information(
                    $"AgentActivationService.DeactivateAsync(). Deactivating session for `{_currentAgent.LoginId}` from Workspace: `{_workspaceKey}`");

                var agentId = _currentAgent.AgentId;
                var deactivationRequest = new AgentDeactivateRequest
                {
                    LoginId = _currentAgent.LoginId,
                    MachineName = _machineInfoService.MachineName
                };

                var response = await _agentService.DeactivateAsync(agentId, deactivationRequest);
                // A null response, ActionResult false or IsDisabled all count as failure and are
                // only logged and sent to telemetry.
                if (response == null || (response is { ActionResult: false } || response.IsDisabled))
                    throw new AgentDeactivateFailedException("API request failed");
            }
            catch (Exception e)
            {
                _logger.Error("AgentActivationService.DeactivateAsync() Failed to deactivate, " + e.Message);
                _telemetryService.LogExceptionEvent<AgentLogoutFailedExceptionEvent>(
                    new AgentLogoutFailedExceptionEvent(), e);
            }
            finally
            {
                // The workspace key and login id are copied before
                // FlushActivatedUserAndResetServices empties the fields. The background task may
                // run after that reset.
                var workspaceKey = _workspaceKey;
                var loginId = _currentAgent?.LoginId ?? string.Empty;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        _telemetryService.LogEvent<AgentLogoutEvent>(new AgentLogoutEvent(workspaceKey,
                            loginId, logoutReason));

                        // CurrentActivationMechanism is not reset by the flush, so it still names
                        // the mechanism of the session being ended.
                        if (CurrentActivationMechanism == ActivationMechanism.OktaSSO)
                        {
                            _telemetryService?.ClearAuth0IdOnAgentDeactivatedOrSSOFailed();

                            if (_singleSignOnService.IsLoggedIn)
                                await _singleSignOnService
                                    .LogoutAsync(); // Just so the user doesn't get logged in anre the SSO activation window it it can be avoided
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error("AgentActivationService.DeactivateAsync() finally block error: " + e.Message);
                    }
                });

                // Order: clear user and offline state, reset the wait counter, post
                // DeactivatedNoRetry (its handler stops the timer and updates the UI), then
                // release the deactivation flag.
                FlushActivatedUserAndResetServices();
                _waitingForDeactivateRetryCount = 0;
                ChangeState(ActivationState.DeactivatedNoRetry);
                _logger.Information("AgentActivationService.DeactivateAsync() isDeactivationInProgress is false");
                _isDeactivationInProgress = false;
            }
        });
    }

    /// <inheritdoc />
    public Task NotifyInstallationProvisioningCompleted()
    {
        // Three outcomes: already online, nothing to do; offline-activated, try the cached context
        // to go online; not activated, find the activation mechanism.
        _logger.Information("AgentActivationService.NotifyInstallationProvisioningCompleted()");

        if (IsAgentActivated)
        {
            if (CurrentState == ActivationState.OnlineActivated)
            {
                _logger.Information("AgentActivationService.NotifyInstallationProvisioningCompleted() User already activated");
                return Task.CompletedTask;
            }

            // The offline flag keeps IsAgentActivated true while the cached-context attempt runs.
            if (_isCurrentSessionOfflineActivated || CurrentState == ActivationState.OfflineActivated)
            {
                ChangeState(ActivationState.InitiateCachedContextActivation);
                return Task.CompletedTask;
            }
            
            return Task.CompletedTask;
        }
        
        // DetermineActivationMechanism is not an initiation state, so this transition is never
        // held back by the in-progress flags.
        ChangeState(ActivationState.DetermineActivationMechanism);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task InitiateAutoUserActivation()
    {
        try
        {
            _logger.Information("AgentActivationService.InitiateAutoUserActivation()");

            // Local or workgroup Windows profiles cannot use auto-user activation.
            // OnEnterInitiateNewUserActivationState applies the same check.
            if (_windowsUserProfileService.WinUserProfileType == UserProfileType.LocalOrWorkgroup)
            {
                DispatchToUI(()=>_messenger.Send<NotificationMessage>(new NotificationMessage("not supported for this user")));
                ChangeState(ActivationState.WaitingOnUserInput);
                return;
            }

            _workspaceKey = await _agentWorkspaceConfigService.GetWorkspaceKeyAsync();
            // The user id is "{WinUsername}_{WinDomainname}", for example "user1_corp".
            // ActivateAsync then sends "ws1-user1_corp" as the license key.
            _agentUserId = $"{_windowsUserProfileService.WinUsername}_{_windowsUserProfileService.WinDomainname}";
            CurrentActivationMechanism = ActivationMechanism.AutoUser;
            UpdateUIOnActivateStateChanged("InitiateAutoUserActivation");
            // ActivateAsync decides the outcome. AutoUser sessions never get the other-machine
            // warning in OnEnterCheckIfActivatedOnOtherMachineState.
            ChangeState(ActivationState.CheckIfActivatedOnOtherMachineForOnlineContext);
        }
        catch (InvalidInstallerIdException e)
        {
            _logger.Error(
                $"AgentActivationService.InitiateAutoUserActivation() InstallerId is invalid, Message:{e.Message}. Callstack:{e.StackTrace}");
            // An invalid installer id ends the flow with no retry.
            ChangeState(ActivationState.DeactivatedNoRetry);
        }
        catch (Exception e)
        {
            _logger.Information("AgentActivationService.InitiateAutoUserActivation() " + e.Message);
            // Other failures go to ErrorOnOnlineActivation. Unless the session is
            // offline-activated, that state waits 30 s and retries through Deactivated.
            ChangeState(ActivationState.ErrorOnOnlineActivation);
        }
    }

    /// <inheritdoc />
    public Task InitiateUserKeyActivation(string workspaceKey, string agentUserId)
    {
        _logger.Information(
            $"AgentActivationService.InitiateUserKeyActivation(workspaceKey: {workspaceKey}, agentUserId: {agentUserId})");
        // The typed values are stored without validation. The backend judges them when
        // ActivateAsync sends "{workspaceKey}-{agentUserId}".
        _workspaceKey = workspaceKey;
        _agentUserId = agentUserId;
        CurrentActivationMechanism = ActivationMechanism.UserKey;
        ChangeState(ActivationState.CheckIfActivatedOnOtherMachineForOnlineContext);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task InitiateSingleSignOnActivation()
    {
        // Only logs. DetermineActivationMechanism is not in InitiationStates, so ChangeState does
        // not wait on the deactivation flag for it.
        if (_isDeactivationInProgress)
        {
             _logger.Information("AgentActivationService.InitiateSingleSignOnActivation() Deactivation is still in progress, SSO activation might get queued.");
        }
        
        _logger.Information("AgentActivationService.InitiateSingleSignOnActivation() User attempted to login with their provider");
        // The workspace configuration decides whether this leads to single sign-on or the new-user
        // flow.
        ChangeState(ActivationState.DetermineActivationMechanism);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task DetermineAndInitiateAAOrSSOAuthentication()
    {
        _logger.Information(
            "AgentActivationService.DetermineAndInitiateAAOrSSOAuthentication() User attempted to login with either AA or their provider, determining correct activationMechanism...");
        // Same transition as InitiateSingleSignOnActivation. Only the log text differs.
        ChangeState(ActivationState.DetermineActivationMechanism);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task ContinueActivationOnMachineFound(bool isContinue)
    {
        try
        {
            _logger.Information($"AgentActivationService.ContinueActivationOnMachineFound(isContinue: {isContinue})");
            // The user's answer to the ShowExistingUserWarningMessage prompt. Continue activates
            // with the last-login check skipped; cancel runs the WaitingOnUserInput handler again.
            if (isContinue)
                ChangeState(ActivationState.ContinueOnActivatedMachineFound);
            else
                ChangeState(ActivationState.CancelOnActivatedMachineFound);
        }
        catch (Exception e)
        {
            _logger.Error("AgentActivationService.ContinueActivationOnMachineFound() error, Message: " + e.Message +
                          ". Callstack: " + e.StackTrace);
            ChangeState(ActivationState.ErrorOnOnlineActivation);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void ForceDeactivate(bool fireTelemetry, string reason)
    {
        // Same posted execution and activation wait as DeactivateAsync, but without a backend
        // call. Callers cannot await it.
        _threadDispatcher.Post(() =>
        {
            if (_isActivationInProgress && _waitingForDeactivateRetryCount < 100)
            {
                _logger.Information(
                    $"AgentActivationService.ForceDeactivate() Waiting for activation to complete..., retry count {_waitingForDeactivateRetryCount + 1}");
                Task.Run(() =>
                {
                    _waitingForDeactivateRetryCount++;
                    Task.Delay(500).Wait();
                    ForceDeactivate(fireTelemetry, reason);
                });

                return;
            }

            try
            {
                _logger.Information("AgentActivationService.ForceDeactivate() isDeactivationInProgress is true");
                _isDeactivationInProgress = true;

                _logger.Information(
                    "AgentActivationService.ForceDeactivate() " + _currentAgent?.LoginId + " Reason for deactivation: " +
                    reason);
                // These messages go through _messenger directly instead of through DispatchToUI.
                // The bottom notification queue item is also flushed.
                _messenger.Send<AgentDeactivateMessage>();
                _messenger.Send<FlushNotificationQueueItemFromBottom>();
                // Callers pass false when they already logged the cause or want no logout event,
                // for example after a disabled-user response.
                if (fireTelemetry)
                    _telemetryService.LogEvent<AgentLogoutEvent>(new AgentLogoutEvent(_workspaceKey,
                        _currentAgent?.LoginId ?? string.Empty,
                        reason));
            }
            catch (Exception e)
            {
                _logger.Error("AgentActivationService.ForceDeactivate() failed " + e.Message);
            }
            finally
            {
                // Cleanup runs even if the messaging or telemetry above threw.
                FlushActivatedUserAndResetServices();
                UpdateUIOnActivateStateChanged("ForceDeactivate");

                if (CurrentActivationMechanism == ActivationMechanism.OktaSSO)
                {
                    _telemetryService.ClearAuth0IdOnAgentDeactivatedOrSSOFailed();

                    // SSO logout runs in the background and is not awaited, so ForceDeactivate
                    // finishes before the provider logout does.
                    if (_singleSignOnService.IsLoggedIn)
                        Task.Run(async () =>
                        {
                            await _singleSignOnService
                                .LogoutAsync(); // Just so the user doesn't get logged in anre the SSO activation window it it can be avoided
                        });
                }

                // Reset before DeactivatedNoRetry so that a later deactivation starts with the
                // full 100-retry allowance.
                _waitingForDeactivateRetryCount = 0;
                ChangeState(ActivationState.DeactivatedNoRetry);
                _logger.Information("AgentActivationService.ForceDeactivate() isDeactivationInProgress is false");
                _isDeactivationInProgress = false;
            }
        });
    }

    /// <summary>
    /// Prepares the user context for the machine's user name and loads the workspace configuration
    /// before the cached context is read. If a cached agent exists whose mechanism is not OktaSSO,
    /// offline activation is tried; otherwise the activation mechanism is determined from
    /// configuration.
    /// </summary>
    private void OnEnterCheckAndAllowOfflineActivationState()
    {
        try
        {
            ToggleBusyIndicator(true);
            _logger.Information("AgentActivationService.OnEnterCheckAndAllowOfflineActivationState()");

            _userContext.Initialize(_machineInfoService.UserName);
            _agentWorkspaceConfigService.Initialize();

            var context = _userContext.Context;
            _logger.Information(
                $"AgentActivationService.OnEnterCheckAndAllowOfflineActivationState() Cache agent: {context.ElrinexUniqueId ?? string.Empty}, cached activationMechanism: {context.ActivationMechanism}");

            // Cached contexts from single sign-on never take the offline path and always go back
            // through mechanism detection.
            if (context.Agent != null && context.ActivationMechanism != ActivationMechanism.OktaSSO)
            {
                _logger.Information(
                    $"AgentActivationService.OnEnterCheckAndAllowOfflineActivationState() User holds a localUserContext with `{context.ActivationMechanism}`, will attempt to offline activate");
                ChangeState(ActivationState.InitiateOfflineActivation);
            }
            else
            {
                ChangeState(ActivationState.DetermineActivationMechanism);
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "AgentActivationService.OnEnterCheckAndAllowOfflineActivationState() Error");
            // If loading the cache or configuration fails, the flow waits for the user to log in
            // by hand.
            ChangeState(ActivationState.WaitingOnUserInput);
        }
        finally
        {
            ToggleBusyIndicator(false);
        }
    }

    private async Task OnEnterDetermineActivationMechanismState()
    {
        try
        {
            _logger.Information("AgentActivationService.OnEnterDetermineActivationMechanismState()");
            ToggleBusyIndicator(true);
            // Unknown is thrown as InvalidActivationMechanismException, which leads to
            // DeactivatedNoRetry.
            var activationMechanism = await _agentWorkspaceConfigService.GetActivationMechanismAsync();
            if (activationMechanism == ActivationMechanism.Unknown)
                throw new InvalidActivationMechanismException("ActivationMechanism is Unknown");

            CurrentActivationMechanism = activationMechanism;
            // The UI update comes after CurrentActivationMechanism is set, so the page state
            // message carries the new mechanism.
            UpdateUIOnActivateStateChanged("OnEnterDetermineActivationMechanismState");
            if (CurrentActivationMechanism == ActivationMechanism.OktaSSO)
            {
                // The IdP connection string must initialize _singleSignOnService before
                // PerformSingleSignOnActivation calls LoginAsync. If it is empty, SSO fails with a
                // notification.
                var idpCredentials = _agentWorkspaceConfigService.IdpConnectionString;
                if (!string.IsNullOrEmpty(idpCredentials))
                {
                    _singleSignOnService.Initialize(idpCredentials);
                    ChangeState(ActivationState.PerformSingleSignOnActivation);
                }
                else
                {
                    DispatchToUI(()=>_messenger.Send<NotificationMessage>(new NotificationMessage("Could not reach the server")));
                    ChangeState(ActivationState.ErrorOnSingleSignOnActivation);
                }
            }
            else
            {
                ChangeState(ActivationState.InitiateNewUserActivation);
            }
        }
        catch (InvalidActivationMechanismException ex)
        {
            _logger.Error(
                "AgentActivationService.OnEnterDetermineActivationMechanismState() ActivationMechanism could not be determined",
                ex.Message);
            // On the very first UI update of the session (_firstLaunch still true) the failure
            // stays silent. Later attempts tell the user the server could not be reached.
            if (!_firstLaunch)
            {
                DispatchToUI(() =>
                    _messenger.Send<NotificationMessage>(new NotificationMessage("Could not reach the server")));
            }
            
            ChangeState(ActivationState.DeactivatedNoRetry);
            UpdateUIOnActivateStateChanged("OnEnterDetermineActivationMechanismState");
        }
        catch (Exception exception)
        {
            _logger.Error(
                "AgentActivationService.OnEnterDetermineActivationMechanismState() error",
                exception.Message);
            // The raw exception message is shown to the user.
            DispatchToUI(() =>
                _messenger.Send<NotificationMessage>(new NotificationMessage(exception.Message)));
            UpdateUIOnActivateStateChanged("OnEnterDetermineActivationMechanismState");
            ChangeState(ActivationState.DeactivatedNoRetry);
        }
        finally
        {
            ToggleBusyIndicator(false);
        }
    }

    /// <summary>
    /// If an offline session exists, it is kept. Otherwise the service waits 30 s and restarts from
    /// Deactivated.
    /// </summary>
    private void OnEnterErrorOnOnlineActivationState()
    {
        _logger.Information("AgentActivationService.OnEnterErrorOnOnlineActivationState()");
        if (_isCurrentSessionOfflineActivated)
        {
            _logger.Information(
                "AgentActivationService.OnEnterErrorOnOnlineActivationState() User is offline activated, no need to proceed");
            ChangeState(ActivationState.OfflineActivated);
        }
        else
        {
            // Example: backend down gives ErrorOnOnlineActivation, then 30 s, then Deactivated,
            // then a cached or new-user activation, then ErrorOnOnlineActivation again. This
            // repeats roughly every 30 s plus request time. Because this state is not terminal,
            // _isActivationInProgress stays set during the wait and initiation requests are held
            // back.
            Task.Run(async () =>
            {
                _logger.Warning("AgentActivationService.OnEnterErrorOnOnlineActivationState() Waiting for 30s...");
                await Task.Delay(TimeSpan.FromSeconds(30));
                ChangeState(ActivationState.Deactivated);
            });
        }
    }

    private void OnEnterWaitingOnUserInputState()
    {
        _logger.Information("AgentActivationService.OnEnterWaitingOnUserInputState()");
        UpdateUIOnActivateStateChanged("OnEnterWaitingOnUserInputState");
    }

    /// <summary>
    /// Stopping the offline timer here ends the background online retries. No further activation
    /// starts until a public entry point is called.
    /// </summary>
    private void OnEnterDeactivatedNoRetryState()
    {
        _logger.Information("AgentActivationService.OnEnterDeactivatedNoRetryState()");
        _offlineActvationTimerService?.StopTimer();
        UpdateUIOnActivateStateChanged("OnEnterDeactivatedNoRetryState");
        ToggleBusyIndicator(false);
    }

    /// <summary>
    /// Retry entry point reached after a failure or after online activation throws. It re-reads the
    /// preferred mechanism and chooses the cached-context path or the new-user path.
    /// </summary>
    private async Task OnEnterDeactivatedState()
    {
        try
        {
            _logger.Information("AgentActivationService.OnEnterDeactivatedState()");
            var preferredActivationMechanism = await _agentWorkspaceConfigService.GetActivationMechanismAsync();
            // An Unknown result keeps the previous mechanism instead of overwriting it.
            if (preferredActivationMechanism != ActivationMechanism.Unknown)
            {
                CurrentActivationMechanism = preferredActivationMechanism;
                UpdateUIOnActivateStateChanged("OnEnterDeactivatedState");
            }

            // A cached agent is retried silently unless the mechanism is OktaSSO, which needs a
            // fresh browser login through the new-user path.
            if (_userContext.Context.Agent != null &&
                CurrentActivationMechanism != ActivationMechanism.OktaSSO)
                ChangeState(ActivationState.InitiateCachedContextActivation);
            else
                ChangeState(ActivationState.InitiateNewUserActivation);
        }
        catch (Exception e)
        {
            _logger.Information("AgentActivationService.OnEnterDeactivatedState(). Failed to handle deactivated state. Message: " +
                                e.Message + ". Callstack: " + e.StackTrace);
            ChangeState(ActivationState.DeactivatedNoRetry);
        }
    }

    /// <summary>
    /// The timer starts only on the first entry of a session. Re-entering from
    /// ErrorOnOnlineActivation or OnEnterInitiateOfflineActivationState does not start it again.
    /// </summary>
    private void OnEnterOfflineActivatedState()
    {
        _logger.Information("AgentActivationService.OnEnterOfflineActivatedState()");
        if (!_isCurrentSessionOfflineActivated) _offlineActvationTimerService.StartTimer();
        _isCurrentSessionOfflineActivated = true;
        // OnEnterOnlineActivatedState sets this back to false.
        _compatibilityService.OfflineActivated = true;
    }

    private void OnEnterOnlineActivatedState()
    {
        try
        {
            _logger.Information("AgentActivationService.OnEnterOnlineActivatedState()");
            ToggleBusyIndicator(true);
            // Reaching OnlineActivated without an agent is treated as a failed activation, and the
            // flow stops.
            if (_currentAgent is null)
            {
                _logger.Error("AgentActivationService.OnEnterOnlineActivatedState() _currentAgent is null");
                DispatchToUI(() =>
                    _messenger.Send<NotificationMessage>(new NotificationMessage("Unable to activate")));
                ChangeState(ActivationState.DeactivatedNoRetry);
                return;
            }

            // The mechanism is stored so that later cached-context and offline activations can
            // restore it from the context.
            _userContext.UpdateContext(ContextType.ActivationMechanism, CurrentActivationMechanism);
            if (_telemetryService.IsSessionRunning)
            {
                _logger.Error(
                    "AgentActivationService.OnEnterOnlineActivatedState() Telemetry session found, setting user properties");
                // The SSO user id is passed only for OktaSSO sessions; other mechanisms send an
                // empty string.
                _telemetryService.SetAuthenticatedAgentProperties(_currentAgent.LoginId,
                    _workspaceKey, _currentAgent.AgentId, _currentAgent.TeamId.GetValueOrDefault(),
                    CurrentActivationMechanism == ActivationMechanism.OktaSSO ? _auth0UserId : string.Empty);
            }

            // Records the current time as the last online activation, which starts a new 30-day
            // offline window. It also re-enables offline activation and stops the retry timer.
            FlushOfflineActivationTimers();
            // false tells the main window the agent came from an online activation, not from the
            // cache.
            NotifyMainWindowOnAgentAuthenticated(false);

            DispatchToUI(() =>
            {
                try
                {
                    _messenger.Send<AppConfigChangedMessage>(new AppConfigChangedMessage(
                        _currentAgent.AppConfig,
                        false));
                }
                catch (Exception e)
                {
                    _logger.Error(
                        "AgentActivationService.OnEnterActivatedState() DispatchToUI error " + e.Message);
                }
            });

            // Undoes the OfflineActivated marking from OnEnterOfflineActivatedState, then
            // re-initializes the compatibility service on the thread dispatcher.
            _threadDispatcher.Post(async () =>
            {
                _compatibilityService.OfflineActivated = false;
                await _compatibilityService.Initialize();
            });
        }
        catch (Exception ex)
        {
            _logger.Error("AgentActivationService.OnEnterActivatedState() error " + ex.Message);
            // A failure after the agent was set sends the flow through the Deactivated retry path.
            ChangeState(ActivationState.Deactivated);
        }
        finally
        {
            ToggleBusyIndicator(false);
        }
    }

    private async Task OnEnterContinueOnActivatedMachineFoundState()
    {
        try
        {
            _logger.Information("AgentActivationService.OnEnterContinueOnActivatedMachineFoundState()");
            ToggleBusyIndicator(true);

            // true skips the backend's last-login check. This path runs after no conflict was
            // found or after the user chose to continue.
            var agentStatus =
                await ActivateAsync(CurrentActivationMechanism, true);
            if (agentStatus?.Agent != null)
            {
                // false: a backend error here does not force-deactivate an existing offline
                // session.
                if (ShouldExitDueToBackendResponse(agentStatus.StatusCode, false))
                    return;

                if (agentStatus.IsDisabled)
                {
                    DispatchToUI(() =>
                        _messenger.Send<NotificationMessage>(new NotificationMessage("User is disabled")));
                    ChangeState(ActivationState.DeactivatedNoRetry);
                    return;
                }

                // Workspace key, agent and mechanism are written to the context before
                // OnlineActivated. They become the cache used by later offline and cached-context
                // activations.
                _currentAgent = agentStatus.Agent;
                _userContext.UpdateContext(ContextType.WorkspaceKey, _workspaceKey);
                _userContext.UpdateContext(ContextType.Agent, _currentAgent);
                _userContext.UpdateContext(ContextType.ActivationMechanism, CurrentActivationMechanism);
                ChangeState(ActivationState.OnlineActivated);
            }
            else
            {
                _logger.Error("AgentActivationService.OnEnterContinueOnActivatedMachineFoundState() agentInfo in response is null");
                DispatchToUI(() =>
                    _messenger.Send<NotificationMessage>(new NotificationMessage("Corrupted response, try again later")));
                ChangeState(ActivationState.WaitingOnUserInput);
            }
        }
        catch (ProductTypeMismatchException ex)
        {
            _logger.Error("AgentActivationService.OnEnterContinueOnActivatedMachineFoundState() error: Message: " +
                          ex.Message +
                          ". Callstack: " + ex.StackTrace);
            DispatchToUI(() => _messenger.Send<NotificationMessage>(new NotificationMessage(ex.Message)));
            _telemetryService.LogExceptionEvent<ProductTypeMismatchException>(
                new ProductTypeMismatchException("Invalid user activation key"),
                ex, isUnhandled: false, "OnEnterContinueOnActivatedMachineFoundState");
            ChangeState(ActivationState.ProductTypeMismatchException);
        }
        catch (AgentAuthorizationException ex)
        {
            _logger.Error("AgentActivationService.OnEnterContinueOnActivatedMachineFoundState() error: Message: " +
                          ex.Message +
                          ". Callstack: " + ex.StackTrace);
            DispatchToUI(() => _messenger.Send<NotificationMessage>(new NotificationMessage(ex.Message)));
            ChangeState(ActivationState.WaitingOnUserInput);
        }
        catch (Exception ex)
        {
            // HttpRequestException and InvalidOperationException carry the user-facing texts set
            // in ActivateAsync ("Unable to reach server", "Activation key mismatch" or "Invalid
            // activation request"). They are shown only when no offline session is active.
            if (!_isCurrentSessionOfflineActivated && ex is HttpRequestException or InvalidOperationException)
                DispatchToUI(() => _messenger.Send<NotificationMessage>(new NotificationMessage(ex.Message)));
            _logger.Error(
                "AgentActivationService.HandleContinueLoginPostIamLoggedInState(). Message: " + ex.Message +
                ". Callstack: " +
                ex.StackTrace);
            ChangeState(ActivationState.WaitingOnUserInput);
        }
        finally
        {
            ToggleBusyIndicator(false);
        }
    }

    /// <summary>
    /// Runs the browser login, derives the user id and workspace key from the result, checks that
    /// the role fits this app, and continues to the backend activation check.
    /// </summary>
    private async Task OnEnterConfigureSingleSignOnActivationState()
    {
        try
        {
            _logger.Information("AgentActivationService.OnEnterConfigureSingleSignOnActivationState()");
            DispatchToUI(() =>
                _messenger.Send<NotificationMessage>(new NotificationMessage("Continue on your browser")));

            // The SSO user id is required. Missing profile data or metadata ends the attempt with
            // ServerSSOConfigErrMsg.
            var auth0Result = await _singleSignOnService.LoginAsync();
            _auth0UserId = auth0Result.UserProfile?.Auth0UserId ??
                           throw new SingleSignOnFailedException(ServerSSOConfigErrMsg, true, true);

            var metadata = auth0Result.Metadata ??
                           throw new SingleSignOnFailedException(ServerSSOConfigErrMsg, true, true);
            // The user id comes from the profile's id, else the metadata UserId. If both are null,
            // SSO fails.
            var elrinexId = auth0Result.UserProfile?.ElrinexId ??
                          auth0Result.Metadata.UserId ??
                          throw new SingleSignOnFailedException(ServerSSOConfigErrMsg, true, true);

            _agentUserId = elrinexId;
            _workspaceKey = metadata.ElrinexWorkspaceKey ?? string.Empty;
            // Workspace key fallback: IdP metadata, then the backend configuration, then the HKLM
            // value "AgentWorkspaceKey". Each source is used only when the previous one gives an
            // empty result.
            if (string.IsNullOrWhiteSpace(_workspaceKey))
            {
                _logger.Warning("AgentActivationService.OnEnterConfigureSingleSignOnActivationState() workspaceKey from IDP is empty or whitespace, checking backend...");
                _workspaceKey = await _agentWorkspaceConfigService.GetWorkspaceKeyAsync();

                if (string.IsNullOrEmpty(_workspaceKey))
                {
                    _logger.Warning("AgentActivationService.OnEnterConfigureSingleSignOnActivationState() workspaceKey from backend not found or empty, checking registry...");
                    _workspaceKey = RegSettings.GetHklmValue(string.Empty, "AgentWorkspaceKey");
                }
            }
            
            // A key that is empty, whitespace, or contains the literal text "[AgentWorkspaceKey]"
            // (in any letter case) stops the flow.
            if (string.IsNullOrWhiteSpace(_workspaceKey) ||
                _workspaceKey.Contains("[AgentWorkspaceKey]", StringComparison.OrdinalIgnoreCase))
            {
                _logger.Error("AgentActivationService.OnEnterConfigureSingleSignOnActivationState() workspaceKey was invalid or empty in IDP, backend, and registry, cannot proceed.");
                throw new SingleSignOnFailedException("workspaceKey is invalid", true, shouldFireNotificationMessage: true);
            }
            
            _logger.Information("AgentActivationService.OnEnterConfigureSingleSignOnActivationState() Proceeding with workspaceKey `" + _workspaceKey + "`");

            _userContext.ClearContext(true);
            _telemetryService.LogEvent<AgentSingleSignOnEvent>(new AgentSingleSignOnEvent(
                _auth0UserId,
                auth0Result.UserProfile?.Email ?? string.Empty,
                elrinexId,
                metadata.ElrinexUserType,
                metadata.ElrinexTeam ?? string.Empty,
                _workspaceKey));

            // Customer admin and supervisor users return false here. A role meant for the other
            // desktop app throws ProductTypeMismatchException, which is handled below.
            if (!IsUserTypeValidForCurrentApp(metadata.ElrinexUserType))
            {
                _logger.Error(
                    $"AgentActivationService.OnEnterConfigureSingleSignOnActivationState() User type `{metadata.ElrinexUserType}` is invalid for desktop apps");
                DispatchToUI(() =>
                    _messenger.Send<NotificationMessage>(new NotificationMessage(ServerSSOConfigErrMsg)));
                throw new SingleSignOnFailedException($"Invalid user `{metadata.ElrinexUserType}`", false, true);
            }

            _userContext.ClearContext(false); // Don't flush IDP info
            _userContext.UpdateContext(ContextType.ActivationMechanism, ActivationMechanism.OktaSSO);
            CurrentActivationMechanism = ActivationMechanism.OktaSSO;
            // From here SSO continues through the same ActivateAsync path as the other mechanisms,
            // with CurrentActivationMechanism set to OktaSSO.
            ChangeState(ActivationState.CheckIfActivatedOnOtherMachineForOnlineContext);
        }
        catch (ElrinexProtocolNotFoundException ex)
        {
            DispatchToUI(() => _messenger.Send<NotificationMessage>(new NotificationMessage(ex.Message)));
            _logger.Error(
                "AgentActivationService.OnEnterConfigureSingleSignOnActivationState() The required callback protocol is missing, re-install the product to enable SSO");

            _telemetryService.LogExceptionEvent<SingleSignOnFailedExceptionEvent>(
                new SingleSignOnFailedExceptionEvent(), ex);

            ChangeState(ActivationState.ErrorOnSingleSignOnActivation);
        }
        catch (ProductTypeMismatchException ex)
        {
            DispatchToUI(() =>
                _messenger.Send<NotificationMessage>(new NotificationMessage("User is not assigned to this app")));
            // Clears the partly activated identity before the mismatch state tries to launch the
            // other app.
            FlushActivatedUserAndResetServices();
            _logger.Error(
                $"AgentActivationService.OnEnterConfigureSingleSignOnActivationState() The Idp user's role does not match this app `" +
                _commonSettings.ProductName + "`, error " + ex.Message);
            _userContext.ClearContext(false); // Don't flush telemetry info
            ChangeState(ActivationState.ProductTypeMismatchException);
        }
        catch (SingleSignOnFailedException ex)
        {
            {
                var errMsg = string.Empty;
                // The notification text is empty unless the exception asks for one. A "No such
                // host is known" failure is always reported as "You appear to be offline", even
                // when it does not ask for a notification.
                if (ex.ShouldFireNotificationMessage)
                    errMsg = ex.Message;

                if (ex.Message.Contains("No such host is known", StringComparison.OrdinalIgnoreCase))
                    errMsg = "You appear to be offline";

                if (!string.IsNullOrEmpty(errMsg))
                    DispatchToUI(() =>
                    {
                        _messenger.Send<FlushNotificationQueueItemFromBottom>();
                        _messenger.Send<NotificationMessage>(new NotificationMessage(errMsg));
                    });
            }

            // These two message texts are logged as a warning; all others are logged as errors.
            if (ex.Message.Contains("callback is empty", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("invalid state", StringComparison.OrdinalIgnoreCase))
                _logger.Warning(
                    "AgentActivationService.OnEnterConfigureSingleSignOnActivationState() last callback was empty, likely clicked again by the user, not an error");
            else
                _logger.Error("AgentActivationService.OnEnterConfigureSingleSignOnActivationState() error " +
                              ex.Message);

            // Whether telemetry is sent is decided by the exception itself.
            if (ex.ShouldFireTelemetry)
                _telemetryService.LogExceptionEvent<SingleSignOnFailedExceptionEvent>(
                    new SingleSignOnFailedExceptionEvent(), ex);

            ChangeState(ActivationState.ErrorOnSingleSignOnActivation);
        }
        catch (Exception e)
        {
            _logger.Error("AgentActivationService.OnEnterConfigureSingleSignOnActivationState() error " + e.Message);
            ChangeState(ActivationState.ErrorOnSingleSignOnActivation);
        }
        finally
        {
            // Runs on every outcome, bringing the main window back to focus after the browser
            // login.
            _messenger.Send<BringMainWindowToFocusMessage>(new BringMainWindowToFocusMessage());
        }
    }

    /// <summary>
    /// Clears any partly set identity and waits for the user. The finally block still updates the
    /// UI and clears the SSO telemetry id if the flush throws.
    /// </summary>
    private void OnEnterErrorOnSingleSignOnActivationState()
    {
        try
        {
            _logger.Information("AgentActivationService.OnEnterErrorOnSingleSignOnActivationState()");
            FlushActivatedUserAndResetServices();
            ChangeState(ActivationState.WaitingOnUserInput);
        }
        catch (Exception e)
        {
            _logger.Error("OnEnterErrorOnSingleSignOnActivationState() " + e.Message);
        }
        finally
        {
            UpdateUIOnActivateStateChanged("OnEnterErrorOnSingleSignOnActivationState");
            _telemetryService.ClearAuth0IdOnAgentDeactivatedOrSSOFailed();
        }
    }

    /// <summary>
    /// Used before deactivating from inside an activation handler. Clearing _isActivationInProgress
    /// stops DeactivateAsync/ForceDeactivate from waiting on the activation that called them.
    /// Setting _isDeactivationInProgress makes ChangeState hold back new initiation states.
    /// </summary>
    private void SetFlagsForOfflineDeactivation(string reason)
    {
        _isDeactivationInProgress = true;
        _logger.Information("AgentActivationService.SetFlagsForOfflineDeactivation() - Marking _isDeactivationInProgress to true due to " + reason);
        
        _isActivationInProgress = false;
        _logger.Information("AgentActivationService.SetFlagsForOfflineDeactivation() - Marking _isActivationInProgress to false");
    }

    /// <summary>
    /// Activates from the cached agent without contacting the backend, as long as both the offline
    /// and online time windows are still valid.
    /// </summary>
    private void OnEnterInitiateOfflineActivationState()
    {
        try
        {
            _logger.Information("AgentActivationService.OnEnterInitiateOfflineActivationState()");
            // A session that is already offline-activated only re-enters OfflineActivated, which
            // does not restart the timer.
            if (_isCurrentSessionOfflineActivated)
            {
                _logger.Information(
                    "AgentActivationService.OnEnterInitiateOfflineActivationState() User is activated offline, no need to proceed");
                ChangeState(ActivationState.OfflineActivated);
                return;
            }

            if (_commonSettings.AgentProductPreference !=
                _commonSettings
                    .ProductType)
            {
                _logger.Information(
                    "AgentActivationService.OnEnterInitiateOfflineActivationState() Product preference from registry does not match the current product");
                // This handler runs as an initiation state, so the in-progress flag is set.
                // Clearing it first keeps ChangeState from deferring InitiateNewUserActivation in
                // an endless 100 ms loop. The same applies before the other initiation transitions
                // in this method.
                _isActivationInProgress = false;
                ChangeState(ActivationState.InitiateNewUserActivation);
                return;
            }

            
            ToggleBusyIndicator(true);
            var cachedAgent = _userContext.Context.Agent;
            if (cachedAgent is null)
            {
                _logger.Warning(
                    "AgentActivationService.OnEnterInitiateOfflineActivationState() Cached agent is null, cannot offline activate");
                _isActivationInProgress = false;
                ChangeState(ActivationState.InitiateNewUserActivation);
                return;
            }

            // CanOfflineActivate is set true by FlushOfflineActivationTimers after an online
            // activation. It is set false after deactivation or after an expired window.
            var isOfflineActivationAvailable = _offlineActivationCachingService.CanOfflineActivate;
            _logger.Information(
                $"AgentActivationService.OnEnterInitiateOfflineActivationState() IsOfflineActivationAvailable = {isOfflineActivationAvailable}, CachedAgent = `{cachedAgent.LoginId}` ");

            if (isOfflineActivationAvailable)
            {
                var lastOfflineActivationTime = _offlineActivationCachingService.LoadLastOfflineActivationTimestampUtc();
                var lastOnlineActivationTime = _offlineActivationCachingService.LoadLastOnlineActivationTimestampUtc();
                // Example: last offline activation 3 days ago and last online activation 25 days
                // ago gives true and true, so the agent activates offline. Last online activation
                // 31 days ago fails the 30-day check and falls through to a cached-context online
                // attempt.
                var expirationOfflineTimeLimitToday = lastOfflineActivationTime.AddDays(10) > DateTime.UtcNow;
                var expirationOnlineTimeLimitStillValid = lastOnlineActivationTime.AddDays(30) > DateTime.UtcNow;
                if (expirationOfflineTimeLimitToday && expirationOnlineTimeLimitStillValid)
                {
                    _logger.Information(
                        $"AgentActivationService.OnEnterInitiateOfflineActivationState() Offline activation permitted. lastOfflineActivationTime = {lastOfflineActivationTime}, lastOnlineActivationTime = {lastOnlineActivationTime}");
                    _currentAgent = cachedAgent;
                    _telemetryService.SetPostAuthenticatedProperties(_userContext.Context.ElrinexUniqueId,
                        _userContext.Context.WorkspaceKey,
                        _currentAgent.AgentId, _currentAgent.TeamId.GetValueOrDefault());

                    // A stored offline timestamp later than the current UTC time is replaced with
                    // the current time.
                    if (lastOfflineActivationTime > DateTime.UtcNow)
                        _offlineActivationCachingService.SaveLastOfflineActivationTimestamp(DateTime.UtcNow);

                    try
                    {
                        // Restores the mechanism saved with the cache. Unknown keeps the current
                        // value.
                        if (_userContext.Context.ActivationMechanism != ActivationMechanism.Unknown)
                            CurrentActivationMechanism = _userContext.Context.ActivationMechanism;
                    }
                    catch
                    {
                        _logger.Warning(
                            "AgentActivationService.OnEnterInitiateOfflineActivationState() Could not update activationMechanism in memory, not an error");
                    }

                    ChangeState(ActivationState.OfflineActivated);
                    // true tells the main window this login came from the cached agent.
                    NotifyMainWindowOnAgentAuthenticated(true);
                    _logger.Information(
                        "AgentActivationService.OnEnterInitiateOfflineActivationState() User was successfully activated offline");

                    // The app config is broadcast with the offline flag true;
                    // OnEnterOnlineActivatedState sends false.
                    _uiDispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            _messenger.Send<AppConfigChangedMessage>(new AppConfigChangedMessage(
                                _currentAgent.AppConfig,
                                true));
                        }
                        catch (Exception e)
                        {
                            _logger.Error(
                                "AgentActivationService.OnEnterInitiateOfflineActivationState() DispatchToUI error " +
                                e.Message);
                        }
                    });
                }
                else
                {
                    _logger.Information(
                        $"AgentActivationService.OnEnterInitiateOfflineActivationState() Cannot offline activate. lastOfflineActivationTime = {lastOfflineActivationTime}. lastOnlineActivationTime = {lastOnlineActivationTime}");
                    // Offline activation is disabled until the next successful online activation
                    // sets it again.
                    _offlineActivationCachingService.CanOfflineActivate = false;
                    if (cachedAgent != null)
                    {
                        _isActivationInProgress = false;
                        ChangeState(ActivationState.InitiateCachedContextActivation);
                    }
                    else
                    {
                        DispatchToUI(() =>
                            _messenger.Send<NotificationMessage>(new NotificationMessage("Unable to activate")));
                        ChangeState(ActivationState.DeactivatedNoRetry);
                    }
                }
            }
            else
            {
                // If offline activation is not available, the cached agent is tried online
                // instead.
                _isActivationInProgress = false;
                ChangeState(ActivationState.InitiateCachedContextActivation);
            }
        }
        catch (Exception e)
        {
            _logger.Error("AgentActivationService.OnEnterInitiateOfflineActivationState() Failed to offline activate. Message: " + e.Message + ". Callstack: " + e.StackTrace);
            ChangeState(ActivationState.DeactivatedNoRetry);
        }
        finally
        {
            UpdateUIOnActivateStateChanged("OnEnterInitiateOfflineActivationState");
            ToggleBusyIndicator(false);
        }
    }

    /// <summary>
    /// Reads the configured mechanism and either starts auto-user activation or shows the login
    /// form for the chosen mechanism.
    /// </summary>
    private async Task OnEnterInitiateNewUserActivationState()
    {
        _logger.Information("AgentActivationService.OnEnterInitiateNewUserActivationState()");
        string idpCredentials = string.Empty;
        var activationMechanism = ActivationMechanism.Unknown;

        try
        {
            activationMechanism = await _agentWorkspaceConfigService.GetActivationMechanismAsync();
            idpCredentials = _agentWorkspaceConfigService.IdpConnectionString;
        }
        catch (InvalidInstallerIdException e)
        {
            _logger.Error(
                $"AgentActivationService.OnEnterInitiateNewUserActivationState() error Message: {e.Message}. Callstack:{e.StackTrace}");
            // An invalid installer id ends the flow. Other fetch errors leave the mechanism
            // Unknown, which also ends it below.
            ChangeState(ActivationState.DeactivatedNoRetry);
            return;
        }
        catch (Exception e)
        {
            _logger.Error(
                "AgentActivationService.OnEnterInitiateNewUserActivationState(). Failed to fetch the activation mechanism. Message: " +
                e.Message + ". Callstack: " + e.StackTrace);
        }

        if (activationMechanism == ActivationMechanism.Unknown)
        {
            _logger.Error(
                "AgentActivationService.OnEnterInitiateNewUserActivationState() ActivationMechanism is `Unknown` in the registry and in the response");
            ChangeState(ActivationState.DeactivatedNoRetry);
            return;
        }

        // Only AutoUser continues without the user. OktaSSO and every other value wait for input,
        // and any value that is not AutoUser or OktaSSO is treated as UserKey.
        switch (activationMechanism)
        {
            case ActivationMechanism.AutoUser:
                CurrentActivationMechanism = ActivationMechanism.AutoUser;
                if (_windowsUserProfileService.WinUserProfileType == UserProfileType.LocalOrWorkgroup)
                {
                    DispatchToUI(()=>_messenger.Send<NotificationMessage>(new NotificationMessage("Not supported for this user")));
                    ChangeState(ActivationState.WaitingOnUserInput);
                }
                else
                {
                    _workspaceKey = await _agentWorkspaceConfigService.GetWorkspaceKeyAsync();
                    _agentUserId = $"{_windowsUserProfileService.WinUsername}_{_windowsUserProfileService.WinDomainname}";
                    ChangeState(ActivationState.CheckIfActivatedOnOtherMachineForOnlineContext);
                }

                break;
            case ActivationMechanism.OktaSSO:
                CurrentActivationMechanism = ActivationMechanism.OktaSSO;
                ChangeState(ActivationState.WaitingOnUserInput);
                break;
            default:
                CurrentActivationMechanism = ActivationMechanism.UserKey;
                ChangeState(ActivationState.WaitingOnUserInput);
                break;
        }

        // Runs after the switch, so the page reflects the mechanism chosen above.
        UpdateUIOnActivateStateChanged("OnEnterInitiateNewUserActivationState");
    }

    /// <inheritdoc />
    public void OnEnterInitiateActivationWithCachedContextState()
    {
        // Validates the cached context and loads its login id and workspace key. Then it asks the
        // backend whether the session is active on another machine.
        _logger.Information("AgentActivationService.OnEnterInitiateActivationWithCachedContextState()");
        try
        {
            var userContext = _userContext.Context;
            if (userContext.Agent is null)
            {
                _logger.Error(
                    "AgentActivationService.OnEnterInitiateActivationWithCachedContextState() Cached agent is null, cannot auto activate");
                ChangeState(ActivationState.DeactivatedNoRetry);
                return;
            }

            // Example: stored preference Both goes to the mismatch state; preference Agent while
            // running the Agent product passes. Preference Agent while running AgentAvatar fails.
            if (_commonSettings.AgentProductPreference == ProductType.Both ||
                _commonSettings.ProductType != _commonSettings.AgentProductPreference)
            {
                _logger.Error(
                    "AgentActivationService.OnEnterInitiateActivationWithCachedContextState() Invalid prouct preference stored, or the running app does not match. Cannot auto-activate");
                ChangeState(ActivationState.ProductTypeMismatchException);
                return;
            }

            // An empty cached workspace key ends the flow without retry.
            if (string.IsNullOrEmpty(userContext.WorkspaceKey))
            {
                _logger.Warning(
                    "AgentActivationService.OnEnterInitiateActivationWithCachedContextState() The cached workspace key is invalid, likely the product preference was switched recently, or an incorrect key was typed. Not an error");
                ChangeState(ActivationState.DeactivatedNoRetry);
                return;
            }

            _logger.Information(
                $"AgentActivationService.OnEnterInitiateActivationWithCachedContextState() Attemping to activate :: `{_userContext.Context.Agent}` ");
            // On the cached path the agent's LoginId is used as the user id, not the
            // Windows-derived id.
            _agentUserId = userContext.Agent.LoginId;
            _workspaceKey = userContext.WorkspaceKey;
            ChangeState(ActivationState.CheckIfActivatedOnOtherMachineForCachedContext);
        }
        catch (Exception e)
        {
            _logger.Information("AgentActivationService.OnEnterInitiateActivationWithCachedContextState() " +
                                e.Message);
            ChangeState(ActivationState.DeactivatedNoRetry);
        }
    }

    /// <summary>
    /// Reactivates the cached agent on the backend using the stored login id and workspace key. A
    /// backend error force-deactivates an offline session; a disabled agent or a failed activation
    /// returns to user input or the retry path.
    /// </summary>
    private async Task OnEnterContinueActivateWithCachedContextState(string userId, string workspaceKey)
    {
        try
        {
            _logger.Information("AgentActivationService.OnEnterContinueActivateWithCachedContextState()");
            ToggleBusyIndicator(true);
            var request = new AgentAutoAuthenticateRequest
            {
                LoginId = userId,
                WorkspaceKey = workspaceKey,
                MachineName = _machineInfoService.MachineName,
                AppVersion = _machineInfoService.AppVersion
            };

            var agentId = _userContext.Context.Agent?.AgentId ?? 0;

            // The agent id comes from the current agent first, then from the cached context, and
            // is 0 if both are null.
            var agentStatus =
                await _agentService.AutoActivateAsync(_currentAgent?.AgentId ?? agentId, request);
            if (agentStatus != null)
            {
                // true: a backend error response also force-deactivates an active offline session.
                if (ShouldExitDueToBackendResponse(agentStatus.StatusCode, true))
                    return;

                if (agentStatus.IsDisabled)
                {
                    // A disabled agent ends an offline session without telemetry. Without one, the
                    // flow waits for the user.
                    if (_isCurrentSessionOfflineActivated)
                    {
                        ForceDeactivate(false, LogoutReason.KeyedOut.ToString());
                    }
                    else
                    {
                        ChangeState(ActivationState.WaitingOnUserInput);
                    }

                    return;
                }

                var activatedAgent = agentStatus.Agent;
                if (activatedAgent != null)
                {
                    _userContext.UpdateContext(ContextType.Agent, activatedAgent);
                    _currentAgent = activatedAgent;
                    _logger.Debug("App Config :" + JsonSerializer.Serialize(_currentAgent.AppConfig));
                    _logger.Debug("Agent Preference: " + JsonSerializer.Serialize(_currentAgent.AgentPreferences));
                    // Marks the login as automatic for the AgentLoginMessage sent from
                    // NotifyMainWindowOnAgentAuthenticated.
                    _hasAgentAutoLoggedIn = true;

                    try
                    {
                        if (_userContext.Context.ActivationMechanism != ActivationMechanism.Unknown)
                            CurrentActivationMechanism = _userContext.Context.ActivationMechanism;
                    }
                    catch
                    {
                        _logger.Warning(
                            "AgentActivationService.OnEnterContinueActivateWithCachedContextState() Could not update activationMechanism in memory for activated user, not an error");
                    }

                    ChangeState(ActivationState.OnlineActivated);
                    if (_telemetryService.IsSessionRunning)
                        _telemetryService.SetPostAuthenticatedProperties(_userContext.Context.ElrinexUniqueId,
                            workspaceKey,
                            _currentAgent.AgentId, _userContext.Context.Agent.TeamId.GetValueOrDefault());
                }
                else
                {
                    // A response without an agent goes to the 30-second retry path.
                    ChangeState(ActivationState.ErrorOnOnlineActivation);
                }
            }
            else
            {
                throw new InvalidOperationException(
                    "AgentActivationService.OnEnterContinueActivateWithCachedContextState() response is null");
            }
        }
        catch (ProductTypeMismatchException ex)
        {
            _logger.Error(
                "AgentActivationService.OnEnterContinueActivateWithCachedContextState(). Message: " + ex.Message +
                ". Callstack: " + ex.StackTrace);
            DispatchToUI(() => _messenger.Send<NotificationMessage>(new NotificationMessage(ex.Message)));
            _telemetryService.LogExceptionEvent<ProductTypeMismatchException>(
                new ProductTypeMismatchException("Invalid user activation key"),
                ex, isUnhandled: false, "OnEnterContinueActivateWithCachedContextState");
            ChangeState(ActivationState.ProductTypeMismatchException);
        }
        catch (AgentAuthorizationException ex)
        {
            _logger.Error(
                "AgentActivationService.OnEnterContinueActivateWithCachedContextState(). Message: " + ex.Message +
                ". Callstack: " +
                ex.StackTrace);

            _uiDispatcher.BeginInvoke(() => _messenger.Send<NotificationMessage>(new NotificationMessage(ex.Message)));
            // Only the exact message "Activate user again" ends an active offline session.
            // DeactivatedNoRetry follows in every case.
            if (_isCurrentSessionOfflineActivated && ex.Message == "Activate user again")
                ForceDeactivate(true, ex.Message);
            ChangeState(ActivationState.DeactivatedNoRetry);
        }
        catch (Exception e)
        {
            _logger.Error("AgentActivationService.OnEnterContinueActivateWithCachedContextState() Message: " +
                          e.Message + ". Callstack: " + e.StackTrace);
            ChangeState(ActivationState.ErrorOnOnlineActivation);
        }
        finally
        {
            ToggleBusyIndicator(false);
        }
    }

    /// <summary>
    /// Runs after the key or role matched the other desktop product. If that product is installed,
    /// it hands over to it and exits; otherwise it clears the login fields and stops.
    /// </summary>
    private void OnEnterProductTypeMismatchExceptionState()
    {
        try
        {
            _logger.Error("AgentActivationService.OnEnterProductTypeMismatchExceptionState()");
            // Example: backend Both with preference Agent gives Agent. Backend Both with
            // preference Both gives Both. Backend AgentAvatar gives AgentAvatar whatever the
            // preference.
            var correctedProductType = _productTypeFromBackend switch
            {
                ProductType.Both when _commonSettings.AgentProductPreference is ProductType.Both => ProductType.Both,
                ProductType.Both when _commonSettings.AgentProductPreference is not ProductType.Both =>
                    _commonSettings.AgentProductPreference,
                _ => _productTypeFromBackend
            };

            if (_launchManagerService.IsApplicationInstalled(correctedProductType))
            {
                if (!string.IsNullOrEmpty(_workspaceKey))
                {
                    // Stores the workspace key, the derived unique id and the mechanism in the
                    // context before the launch. This happens only when a workspace key is known.
                    _userContext.UpdateContext(ContextType.WorkspaceKey, _workspaceKey, true);
                    // Example: workspace key "WS1" and user "User1" give "elrinex.ws1.user1".
                    _userContext.UpdateContext(ContextType.ElrinexUniqueId,
                        $@"elrinex.{_workspaceKey}.{_agentUserId}"
                            .ToLowerInvariant()
                        , true);
                    _userContext.UpdateContext(ContextType.ActivationMechanism, CurrentActivationMechanism, true);
                }

                Thread.Sleep(3000); //Don't change this. 
                _launchManagerService.TryHandleApplicationLaunchAndExit();
                DispatchToUI(() =>
                {
                    MessageBox.Show("User key is invalid for this app", "Infomation", MessageBoxButton.OK,
                        MessageBoxImage.Information);
                });
                return;
            }

            _logger.Warning(
                $"AgentActivationService.OnEnterProductTypeMismatchExceptionState() Could not find `{_productTypeFromBackend}` on the machine");
            // Sends ClearActivateFieldsMessage(false) and stops the flow when the other product is
            // not installed.
            DispatchToUI(() => _messenger.Send<ClearActivateFieldsMessage>(new ClearActivateFieldsMessage(false)));
            ChangeState(ActivationState.DeactivatedNoRetry);
        }
        catch (Exception ex)
        {
            _logger.Error("AgentActivationService.OnEnterProductTypeMismatchExceptionState() error " + ex.Message);
            ChangeState(ActivationState.DeactivatedNoRetry);
        }
    }

    /// <summary>
    /// The caller's member name goes with each busy message, so the UI can tell which step turned
    /// the indicator on or off.
    /// </summary>
    private void ToggleBusyIndicator(bool isBusy,
        [System.Runtime.CompilerServices.CallerMemberName]
        string callerName = "")
    {
        DispatchToUI(() => _messenger.Send<AuthenticationPageBusyIndicatorStateMessage>(
            new AuthenticationPageBusyIndicatorStateMessage(isBusy, callerName)));
    }

    private static void DispatchToUI(Action action)
    {
        // BeginInvoke queues the action on the WPF UI thread and returns at once. Messages sent
        // this way arrive after the current handler continues.
        Application.Current.Dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Returns true when the status code ends the current step, after it has already chosen the
    /// next state. Callers then return without doing anything else.
    /// </summary>
    private bool ShouldExitDueToBackendResponse(ResponseCode statusCode, bool deactivate, [System.Runtime.CompilerServices.CallerMemberName]string callerName = "")
    {
        // A backend-down code goes to the 30-second retry path and keeps any offline session.
        if (BackendExceptionHelper.IsBackendDown(statusCode))
        {
            _logger.Error($"AgentActivationService.ShouldExitDueToBackendResponse() origin = {callerName}, backend down detected : {statusCode}");
            ChangeState(ActivationState.ErrorOnOnlineActivation);
            return true;
        }

        // A backend error is shown to the user and stops the flow. When deactivate is true, an
        // active offline session is also ended.
        if (BackendExceptionHelper.IsBackendError(statusCode))
        {
            _logger.Error($"AgentActivationService.ShouldExitDueToBackendResponse() origin = {callerName}, backend error detected : {statusCode}");
            
            _uiDispatcher.BeginInvoke(() => _messenger.Send<NotificationMessage>(new NotificationMessage(statusCode.GetDescription())));
            if (deactivate && _isCurrentSessionOfflineActivated)
            {
                ForceDeactivate(false, statusCode.GetDescription());
            }
            ChangeState(ActivationState.DeactivatedNoRetry);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Asks the backend only whether the login is active and on which machine. It does not
    /// activate; exceptions are logged and passed on.
    /// </summary>
    private async Task<IsAgentLoggedInResponse> IsAgentActivatedAsync(string userId, string workspaceKey)
    {
        _logger.Information("AgentActivationService.IsAgentActivatedAsync()");
        try
        {
            var request = new IsAgentLoggedInRequest
            {
                LoginId = userId,
                WorkspaceKey = workspaceKey,
                MachineName = _machineInfoService.MachineName
            };
            return await _agentService.IsAgentActivatedAsync(request);
        }
        catch (Exception ex)
        {
            _logger.Information("AgentActivationService.IsAgentActivatedAsync() " +
                                ex.Message);
            throw;
        }
    }
    
    /// <summary>
    /// Sends the activation request for the current identity. On success it stores the backend
    /// product type and returns the response. Errors are rethrown as exceptions whose messages are
    /// meant for the user.
    /// </summary>
    private async Task<AgentStatus?> ActivateAsync(ActivationMechanism activationMechanism,
        bool skipLastLoginCheck)
    {
        var errorNotificationMsg = "Activation key mismatch";
        _logger.Information(
            $"AgentActivationService.ActivateAsync(activationMechanism: {activationMechanism}, skipLastLoginCheck: {skipLastLoginCheck})");

        try
        {
            // SSO without an SSO user id cannot be activated. The method moves to the SSO error
            // state and returns null.
            if (activationMechanism == ActivationMechanism.OktaSSO && string.IsNullOrEmpty(_auth0UserId))
            {
                DispatchToUI(() => _messenger.Send<NotificationMessage>(new NotificationMessage("Unable to activate")));
                ChangeState(ActivationState.ErrorOnSingleSignOnActivation);
                return null;
            }

            ToggleBusyIndicator(true);
            var licenseKey =
                $"{_workspaceKey}-{_agentUserId}"; // Well before SSO implementation, users were sending in workspaceKey-UserID on activate, keeping this as is so as to not to break older versions
            // The installer id is read from HKLM under the app's name. An empty value stops
            // activation.
            var installerId = RegSettings.GetHklmValue(string.Empty, "InstallerId", AppStringConstants.AppName);
            if (string.IsNullOrEmpty(installerId)) // Cannot proceed without installerId
                throw new InvalidInstallerIdException("InstallerId is invalid");

            // The request carries the Windows profile type, user name and domain for every
            // mechanism. Auth0UserId is set only for OktaSSO.
            var loginRequest = new AgentActivateRequest
            {
                LicenseKey = licenseKey,
                MachineName = _machineInfoService.MachineName,
                AppVersion = _machineInfoService.AppVersion,
                ActivationMechanism = activationMechanism.ToString(),
                InstallerId = installerId,
                SysUserProfileType = _windowsUserProfileService.WinUserProfileType.ToString(),
                SysUsername = _windowsUserProfileService.WinUsername,
                SysDomainName = _windowsUserProfileService.WinDomainname,
                SkipLastLoginCheck = skipLastLoginCheck,
                Auth0UserId = activationMechanism == ActivationMechanism.OktaSSO ? _auth0UserId : null
            };

            // The whole request, including the license key, is logged as JSON.
            _logger.Information("AgentActivationService.ActivateAsync() loginRequest: " +
                                JsonSerializer.Serialize(loginRequest));

            var response = await _agentService.ActivateKeyAsync(loginRequest);
            _logger.Debug("AgentActivationService.ActivateAsync response: " + response);
            if (response != null)
            {
                if (response.IsSessionCheck && response.IsLoggedIn && !string.IsNullOrEmpty(response.LastMachineUsed)) _logger.Information("AgentActivationService.ActivateAsync() Active session found on `" + response.LastMachineUsed + "`");

                // Stored for OnEnterProductTypeMismatchExceptionState before the caller inspects
                // the response.
                _productTypeFromBackend = response.ProductType;
            }

            return response;
        }
        catch (JsonException ex)
        {
            _logger.Error("AgentActivationService.ActivateAsync() Could not parse response " + ex.Message);
            throw;
        }
        catch (InvalidOperationException ex)
        {
            _logger.Error("AgentActivationService.ActivateAsync() " + ex.Message);
            // The original exception becomes the inner exception. The outer message is what the
            // caller's catch blocks show to the user.
            if (activationMechanism == ActivationMechanism.AutoUser) errorNotificationMsg = "Invalid activation request";
            throw new InvalidOperationException(errorNotificationMsg, ex);
        }
        catch (HttpRequestException ex)
        {
            _logger.Error("AgentActivationService.ActivateAsync() " + ex.Message);
            // The original exception is kept as the inner exception, and callers show "Unable to
            // reach server".
            throw new HttpRequestException("Unable to reach server", ex);
        }
        catch (Exception ex)
        {
            _logger.Error("AgentActivationService.ActivateAsync() " + ex.Message);
            throw;
        }
        finally
        {
            // Turns the busy indicator off on every outcome. Each call carries this method's name
            // as the caller.
            ToggleBusyIndicator(false);
        }
    }

    /// <summary>
    /// First backend activation step for user-key, auto-user and SSO logins. It either warns about
    /// an active session elsewhere or continues to ContinueOnActivatedMachineFound.
    /// </summary>
    private async Task OnEnterCheckIfActivatedOnOtherMachineState()
    {
        _logger.Information("AgentActivationService.OnEnterCheckIfActivatedOnOtherMachineState()");

        var notificationMessage = string.Empty;
        try
        {
            ToggleBusyIndicator(true);
            // false asks the backend to check the last login. The response reports whether a
            // session exists and on which machine.
            var response = await ActivateAsync(CurrentActivationMechanism, false);
            if (response != null)
            {
                
                if (ShouldExitDueToBackendResponse(response.StatusCode, false))
                    return; // Here we don't deactivate currently active users on backend outages
                
                if (response.IsDisabled)
                {
                    const string msg = "User is disabled";
                    _logger.Information("AgentActivationService.OnEnterCheckIfActivatedOnOtherMachineState() " + msg);
                    _uiDispatcher.BeginInvoke(() => _messenger.Send<NotificationMessage>(new NotificationMessage(msg)));
                    UpdateUIOnActivateStateChanged("OnEnterCheckIfActivatedOnOtherMachineState");
                    ChangeState(ActivationState.DeactivatedNoRetry);
                }
                else
                {
                    // Only user-key and SSO logins get the warning. The user's answer comes back
                    // through ContinueActivationOnMachineFound.
                    if (response.IsSessionCheck && response.IsLoggedIn &&
                        CurrentActivationMechanism != ActivationMechanism.AutoUser)
                    {
                        _logger.Information(
                            $"AgentActivationService.OnEnterCheckIfActivatedOnOtherMachineState() IsActivated: {response.IsLoggedIn}. LastMachineUsed: {response.LastMachineUsed}");
                        _uiDispatcher.BeginInvoke(() =>
                            _messenger.Send<ShowExistingUserWarningMessage>(
                                new ShowExistingUserWarningMessage(response.LastMachineUsed, _workspaceKey + "-" + _agentUserId)));
                        UpdateUIOnActivateStateChanged("OnEnterCheckIfActivatedOnOtherMachineState");
                        ChangeState(ActivationState.WaitingOnUserInput);
                    }
                    else
                    {
                        // When there is no conflict, ContinueOnActivatedMachineFound calls
                        // ActivateAsync again with the check skipped. A normal login therefore
                        // makes two activation requests.
                        ChangeState(ActivationState.ContinueOnActivatedMachineFound);
                    }
                }
            }
            else
            {
                _logger.Warning("AgentActivationService.OnEnterCheckIfActivatedOnOtherMachineState() response is null");
                _uiDispatcher.BeginInvoke(() =>
                    _messenger.Send<NotificationMessage>(new NotificationMessage("Corrupted response, try later.")));
                ChangeState(ActivationState.WaitingOnUserInput);
            }
        }
        catch (ProductTypeMismatchException ex)
        {
            _logger.Error("AgentActivationService.OnEnterCheckIfActivatedOnOtherMachineState() error, Message: " +
                          ex.Message +
                          ". Callstack: " + ex.StackTrace);
            notificationMessage = ex.Message;
            _telemetryService.LogExceptionEvent<ProductTypeMismatchException>(
                new ProductTypeMismatchException("Invalid user activation key"),
                ex, isUnhandled: false, "OnEnterCheckIfActivatedOnOtherMachineState");
            ChangeState(ActivationState.ProductTypeMismatchException);
        }
        catch (Exception ex)
        {
            _logger.Error("AgentActivationService.OnEnterCheckIfActivatedOnOtherMachineState() error, Message: " +
                          ex.Message + ". Callstack: " + ex.StackTrace);
            // Example: a UserKey login fails with HttpRequestException while an offline session is
            // active. The first branch is skipped, so the user sees "Activation key mismatch".
            if (!_isCurrentSessionOfflineActivated && ex is HttpRequestException or InvalidOperationException)
                notificationMessage = ex.Message;
            else if (CurrentActivationMechanism is ActivationMechanism.AutoUser or ActivationMechanism.OktaSSO)
                notificationMessage = "Invalid activation request";
            else if (CurrentActivationMechanism == ActivationMechanism.UserKey)
                notificationMessage = "Activation key mismatch";
            ChangeState(ActivationState.DeactivatedNoRetry);
        }
        finally
        {
            ToggleBusyIndicator(false);
            // The notification goes out after the busy indicator is turned off.
            if (!string.IsNullOrEmpty(notificationMessage))
                DispatchToUI(() => _messenger.Send<NotificationMessage>(new NotificationMessage(notificationMessage)));
        }
    }

    /// <summary>
    /// Checks whether the cached login is active on another machine before reactivating it. While
    /// offline-activated, it ends the session when the user is disabled or active elsewhere.
    /// </summary>
    private async Task OnEnterCheckIfActivatedOnOtherMachineForCachedContext(string userId, string workspaceKey)
    {
        _logger.Information("AgentActivationService.OnEnterCheckIfActivatedOnOtherMachineForCachedContext()");
        ToggleBusyIndicator(true);
        _logger.Information(
            "AgentActivationService.OnEnterCheckIfActivatedOnOtherMachineForCachedContext() Checking if the cached context are activated on another machine...");

        try
        {
            _logger.Information(
                $"AgentActivationService.OnEnterCheckIfActivatedOnOtherMachineForCachedContext() Checking if {_userContext.Context.Agent} has an already existing session");

            try
            {
                // Restores the cached mechanism so the AutoUser check below uses it.
                if (_userContext.Context.ActivationMechanism != ActivationMechanism.Unknown)
                    CurrentActivationMechanism = _userContext.Context.ActivationMechanism;
            }
            catch
            {
                _logger.Warning(
                    "AgentActivationService.OnEnterCheckIfActivatedOnOtherMachineForCachedContext() Could not update activationMechanism in memory, not an error");
            }

            var response = await IsAgentActivatedAsync(userId, workspaceKey);

            if (response != null)
            {
                if (ShouldExitDueToBackendResponse(response.StatusCode, true))
                    return; // Here we only end up deactivating currently active users on backend outages

                
                if (response.IsDisabled)
                {
                    DispatchToUI(() =>
                        _messenger.Send<NotificationMessage>(new NotificationMessage("User is disabled")));

                    // SetFlagsForOfflineDeactivation runs first, so ForceDeactivate does not wait
                    // on the activation chain it is called from.
                    if (_isCurrentSessionOfflineActivated)
                    {
                        var reason = LogoutReason.KeyedOut.ToString();
                        SetFlagsForOfflineDeactivation(reason);
                        ForceDeactivate(true, LogoutReason.KeyedOut.ToString());
                    }
                    else
                    {
                        ChangeState(ActivationState.WaitingOnUserInput);
                    }
                }
                else if (CurrentActivationMechanism != ActivationMechanism.AutoUser && response.IsLoggedIn &&
                         !string.Equals(response.LastMachine, _machineInfoService.MachineName,
                             StringComparison.OrdinalIgnoreCase))
                {
                    DispatchToUI(() =>
                        _messenger.Send<NotificationMessage>(new NotificationMessage("Activated on another machine")));
                    
                    if (_isCurrentSessionOfflineActivated)
                    {
                        var reason = LogoutReason.ActivatedOnAnotherMachine.ToString();
                        SetFlagsForOfflineDeactivation(reason);
                        // Awaited inside this handler, so the logout starts before the handler's
                        // finally block runs.
                        await DeactivateAsync(LogoutReason.ActivatedOnAnotherMachine.ToString());
                    }
                    else
                    {
                        ChangeState(ActivationState.WaitingOnUserInput);
                    }
                }
                else
                {
                    ChangeState(ActivationState.ContinueActivateWithCachedContext);
                }
            }
            else
            {
                _logger.Error(
                    "AgentActivationService.OnEnterCheckIfActivatedOnOtherMachineForCachedContext() response is null");
                // A null response is treated like any other failure and leads to the 30-second
                // retry path.
                throw new InvalidOperationException("response is null");
            }
        }
        catch (Exception e)
        {
            _logger.Error(
                "AgentActivationService.OnEnterCheckIfActivatedOnOtherMachineForCachedContext() " + e.Message);
            ChangeState(ActivationState.ErrorOnOnlineActivation);
        }
        finally
        {
            // Updates the UI on every outcome, including the early return after a backend error.
            UpdateUIOnActivateStateChanged("OnEnterCheckIfActivatedOnOtherMachineForCachedContext");
            ToggleBusyIndicator(false);
        }
    }

    /// <summary>
    /// Sends the authentication page the current mechanism and whether it counts as a fallback from
    /// SSO. It also ends the first-launch period.
    /// </summary>
    private void UpdateUIOnActivateStateChanged(
        [System.Runtime.CompilerServices.CallerMemberName]
        string callerName = "")
    {
        var activationMechanismInRegistry = _agentWorkspaceConfigService.ActivationMechanismFromRegistry;
        // && binds tighter than ||. Example: OktaSSO on the first call gives false, and on later
        // calls gives true. UserKey is true only when the registry holds OktaSSO.
        var isFallbackFromSso = CurrentActivationMechanism == ActivationMechanism.OktaSSO &&
                                !_firstLaunch ||
                                CurrentActivationMechanism == ActivationMechanism.UserKey &&
                                activationMechanismInRegistry == ActivationMechanism.OktaSSO;
        
        _logger.Information(
            $"AgentActivationService.UpdateUIOnActivateStateChanged(isFallbackFromSSO: {isFallbackFromSso}, caller: {callerName}) ActivationMechanism in registry: {activationMechanismInRegistry}; Current: {CurrentActivationMechanism}");
        _messenger.Send<UpdateAuthenticationPageUIStateMessage>(
            new UpdateAuthenticationPageUIStateMessage(CurrentActivationMechanism, isFallbackFromSso));
        
        if (_firstLaunch)
        {
            // The first call of the session clears the flag. Every later call sees it false.
            _firstLaunch = false;
        }
    }

    /// <summary>
    /// Runs on each tick of the offline retry timer. If already online, it stops the timer;
    /// otherwise it retries with the cached agent.
    /// </summary>
    private void OnCheckOnlineActivation(object? sender, EventArgs e)
    {
        _logger.Information("AgentActivationService.OnCheckOnlineActivation() called");
        if (_activationState == ActivationState.OnlineActivated)
        {
            _offlineActvationTimerService.StopTimer();
            return;
        }

        if (_userContext?.Context.Agent != null)
        {
            // InitiateCachedContextActivation is an initiation state, so ChangeState holds the
            // retry back while another activation or a deactivation is running.
            ChangeState(ActivationState.InitiateCachedContextActivation);
        }
    }

    /// <summary>
    /// Does nothing without a current agent. Otherwise it marks the user activated for the
    /// synthesis service and sends AgentLoginMessage through the UI dispatcher.
    /// </summary>
    private void NotifyMainWindowOnAgentAuthenticated(bool isAgentCached)
    {
        _logger.Information("AgentActivationService.NotifyMainWindowOnAgentAuthenticated()");
        if (_currentAgent != null)
        {
            _synthesisAvailabilityService.IsUserActivated = true;
            _uiDispatcher.BeginInvoke(
                () =>
                {
                    // The lambda reads the agent and context fields when the UI dispatcher runs
                    // it, not when it is queued.
                    _messenger.Send<AgentLoginMessage>(new AgentLoginMessage(_currentAgent,
                        _userContext.Context.ElrinexUniqueId, _userContext.Context.WorkspaceKey, _hasAgentAutoLoggedIn,
                        _windowsUserProfileService.WinUsername, _windowsUserProfileService.WinDomainname, _auth0UserId,
                        isAgentCached));
                });
        }
    }

    /// <summary>
    /// Called on online activation. It ends the offline session and starts a new 30-day offline
    /// window from the current time.
    /// </summary>
    private void FlushOfflineActivationTimers()
    {
        _logger.Information("AgentActivationService.FlushOfflineActivationTimers()");
        _isCurrentSessionOfflineActivated = false;
        _offlineActivationCachingService.SaveLastOnlineActivationTimestamp(DateTime.UtcNow);
        _offlineActivationCachingService.ResetLastOfflineActivationTimestamp();
        _offlineActivationCachingService.CanOfflineActivate = true;
        _offlineActvationTimerService.StopTimer();
    }

    /// <summary>
    /// Called on deactivation and SSO failures. Setting CanOfflineActivate false means the next
    /// start cannot activate offline until an online activation re-enables it.
    /// </summary>
    private void FlushActivatedUserAndResetServices()
    {
        _logger.Information("AgentActivationService.FlushActivatedUserAndResetServices()");
        _offlineActivationCachingService.CanOfflineActivate = false;
        _offlineActvationTimerService.StopTimer();
        _isCurrentSessionOfflineActivated = false;
        _synthesisAvailabilityService.IsUserActivated = false;
        _currentAgent = null;
        _workspaceKey = string.Empty;
        _agentUserId = string.Empty;
        _auth0UserId = string.Empty;
        // false is also passed at the other ClearContext calls in this file that are marked as
        // keeping IdP or telemetry data.
        _userContext.ClearContext(false);
    }

    /// <summary>
    /// Rejects customer admin and supervisor roles by returning false. A role that fits the other
    /// desktop product throws ProductTypeMismatchException; every other role is accepted.
    /// </summary>
    private bool IsUserTypeValidForCurrentApp(Auth0UserType userType)
    {
        _logger.Information($"AgentActivationService.IsUserTypeValidForCurrentApp(Auth0UserType: {userType})");
        if (userType is Auth0UserType.CustomerAdmin or Auth0UserType.CustomerSupervisor)
            return false;

        // Example: Agent role in the AgentAvatar app sets _productTypeFromBackend to Agent and
        // throws. The mismatch state can then launch the Agent app.
        if (userType == Auth0UserType.Agent && _commonSettings.ProductType == ProductType.AgentAvatar ||
            userType == Auth0UserType.Avatar && _commonSettings.ProductType == ProductType.Agent)
        {
            _productTypeFromBackend = userType switch
            {
                Auth0UserType.Agent => ProductType.Agent,
                Auth0UserType.Avatar => ProductType.AgentAvatar,
                _ => ProductType.Both
            };
            throw new ProductTypeMismatchException($"incorrect role {userType}");
        }

        return true;
    }

    /// <summary>
    /// Standard dispose pattern. Only the managed path removes the timer subscription, and
    /// _disposed makes repeated calls do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                // Unsubscribe from the event
                _offlineActvationTimerService.TimerTicked -= OnCheckOnlineActivation;
            }

            _disposed = true;
        }
    }

    public void Dispose()
    {
        // No finalizer is declared, so SuppressFinalize only follows the standard pattern.
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Change the current state of the activation service
    /// </summary>
    /// <param name="activationState"></param>
    public void ChangeState(ActivationState activationState)
    {
        // Every transition runs inside a delegate posted to _threadDispatcher. ChangeState itself
        // returns before the handler runs.
        _threadDispatcher.Post(() =>
        {
            // Initiation states requested during a deactivation are re-posted every 100 ms until
            // _isDeactivationInProgress clears. Other states go through immediately.
            if (_isDeactivationInProgress && IsInitiationState(activationState))
            {
                _logger.Information(
                    $"AgentActivationService.ChangeState() Ignoring state change to {activationState} as deactivation is in progress");
                Task.Run(async () =>
                {
                    await Task.Delay(100);
                    ChangeState(activationState);
                });
                return;
            }
            
            // Same 100 ms re-post while an activation chain is still running, with the log
            // throttled by LogThrottleTime.
            if (_isActivationInProgress && IsInitiationState(activationState))
            {
                if (DateTime.UtcNow - _lastLogTime > LogThrottleTime)
                {
                    _logger.Information(
                        $"AgentActivationService.ChangeState() Delaying state change to {activationState} as an activation is already in progress");
                    _lastLogTime = DateTime.UtcNow;
                }
                Task.Run(async () =>
                {
                    await Task.Delay(100);
                    ChangeState(activationState);
                });
                return;
            }

            // Set the flag if this is an initiation state
            if (IsInitiationState(activationState))
            {
                // Once online, any new initiation request is dropped instead of being delayed.
                if (CurrentState == ActivationState.OnlineActivated)
                {
                    _logger.Information("User already logged in, ignoring activation request");
                    return;
                }

                _logger.Information("AgentActivationService.ChangeState() Setting activation in progress flag to true");
                _isActivationInProgress = true;
            }

            // The state is stored before the handler runs, so CurrentState already shows the new
            // state inside the handler.
            var oldState = _activationState;
            _activationState = activationState;
            _logger.Information(
                $"AgentActivationService.ChangeState() Current state: {oldState},  new state: {activationState}");

            if (_stateHandlers?.TryGetValue(activationState, out var handler) == true)
            {
                try
                {
                    // Handlers registered as async lambdas return at their first await. This try
                    // and finally only cover the synchronous part before that await.
                    handler();
                }
                catch (Exception ex)
                {
                    _logger.Error(
                        $"AgentActivationService.ChangeState() Exception in state handler for state: {activationState}",
                        ex);
                    // The exception is logged and then rethrown out of the posted delegate.
                    throw;
                }
                finally
                {
                    // Unset the flag if this is a terminal state
                    if (IsTerminalState(activationState))
                    {
                        _logger.Information(
                            "AgentActivationService.ChangeState() Setting activation in progress flag to false");
                        _isActivationInProgress = false;
                    }
                }
            }
            else
            {
                // The state has already been stored, so it stays in effect with no handler run and
                // the flags unchanged.
                _logger.Error($"AgentActivationService.ChangeState() No handler found for state: {activationState}");
            }
        });
    }

    private static bool IsInitiationState(ActivationState activationState)
    {
        // Membership in InitiationStates controls the deferral and flag-setting logic in
        // ChangeState.
        return InitiationStates.Contains(activationState);
    }

    private static bool IsTerminalState(ActivationState activationState)
    {
        // Membership in TerminalStates controls when ChangeState clears _isActivationInProgress.
        return TerminalStates.Contains(activationState);
    }

    /// <summary>
    /// Initialize the state handler dictionary
    /// </summary>
    private void InitializeStateHandlerDictionary()
    {
        // Each state maps to the handler that decides the next state.
        // CancelOnActivatedMachineFound reuses the WaitingOnUserInput handler. The two
        // cached-context entries pass _agentUserId and _workspaceKey as read when the handler
        // runs.
        _stateHandlers = new Dictionary<ActivationState, Action>
        {
            { ActivationState.Deactivated, async () => await OnEnterDeactivatedState() },
            { ActivationState.CheckAndAllowOfflineActivationState, () => OnEnterCheckAndAllowOfflineActivationState() },
            { ActivationState.DetermineActivationMechanism, async () => await OnEnterDetermineActivationMechanismState() },
            { ActivationState.OfflineActivated, () => OnEnterOfflineActivatedState() },
            { ActivationState.OnlineActivated, () => OnEnterOnlineActivatedState() },
            { ActivationState.ErrorOnOnlineActivation, () => OnEnterErrorOnOnlineActivationState() },
            { ActivationState.ErrorOnSingleSignOnActivation, () => OnEnterErrorOnSingleSignOnActivationState() },
            { ActivationState.ProductTypeMismatchException, () => OnEnterProductTypeMismatchExceptionState() },
            { ActivationState.InitiateOfflineActivation, () => OnEnterInitiateOfflineActivationState() },
            {
                ActivationState.InitiateCachedContextActivation,
                () => OnEnterInitiateActivationWithCachedContextState()
            },
            {
                ActivationState.ContinueActivateWithCachedContext,
                async () => await OnEnterContinueActivateWithCachedContextState(_agentUserId, _workspaceKey)
            },
            { ActivationState.InitiateNewUserActivation, async () => await OnEnterInitiateNewUserActivationState() },
            {
                ActivationState.PerformSingleSignOnActivation,
                async () => await OnEnterConfigureSingleSignOnActivationState()
            },
            {
                ActivationState.CheckIfActivatedOnOtherMachineForOnlineContext,
                async () => await OnEnterCheckIfActivatedOnOtherMachineState()
            },
            {
                ActivationState.CheckIfActivatedOnOtherMachineForCachedContext,
                async () =>
                    await OnEnterCheckIfActivatedOnOtherMachineForCachedContext(_agentUserId, _workspaceKey)
            },
            {
                ActivationState.ContinueOnActivatedMachineFound,
                async () => await OnEnterContinueOnActivatedMachineFoundState()
            },
            { ActivationState.WaitingOnUserInput, () => OnEnterWaitingOnUserInputState() },
            { ActivationState.CancelOnActivatedMachineFound, () => OnEnterWaitingOnUserInputState() },
            { ActivationState.DeactivatedNoRetry, () => OnEnterDeactivatedNoRetryState() }
        };
    }
}
