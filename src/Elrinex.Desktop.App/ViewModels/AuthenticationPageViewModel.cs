/*
 * Drives an authentication page by holding observable flags that choose which panel is shown
 * (activation, forgot-key or existing-user warning) and which SSO and retry controls appear. It
 * reacts both to messenger messages and to relay commands bound from the view. The message
 * handlers apply their property changes through the UI dispatcher's BeginInvoke, so they run
 * queued on the UI thread rather than inline. Activation work is handed to the activation service.
 * When that service reports the agent is already activated elsewhere, the page shows a warning and
 * waits on a TaskCompletionSource, which the Continue, Cancel or go-back commands complete or
 * cancel.
 */
using System;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;

using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Services;
using Elrinex.Desktop.App.Messages;
using Elrinex.Desktop.App.Models;
using Elrinex.Desktop.App.Services;
using Elrinex.Desktop.App.Views;

using Serilog;

namespace Elrinex.Desktop.App.ViewModels;

/// <summary>
/// Defines an application's ViewModel for <see cref="AuthenticationPageViewModel"/>.
/// </summary>
[ObservableRecipient]
public partial class AuthenticationPageViewModel : ObservableObject,
    IRecipient<AgentDeactivateMessage>,
    IRecipient<AgentLoginMessage>,
    IRecipient<AuthenticationPageBusyIndicatorStateMessage>,
    IRecipient<ClearActivateFieldsMessage>,
    IRecipient<ShowExistingUserWarningMessage>,
    IRecipient<UpdateAuthenticationPageUIStateMessage>
{
    /// <summary>
    /// The view for this ViewModel
    /// </summary>
    public AuthenticationPage View { get; set; }

    /// <summary>
    /// Callback from View to focus on WorkspaceId TextBox.
    /// </summary>
    public Action FocusWorkspaceIdTextBox { get; set; }

    /// <summary>
    /// _isBusyIndicatorVisible
    /// </summary>
    [ObservableProperty]
    private bool _isBusyIndicatorVisible;

    /// <summary>
    /// _agentUserId
    /// </summary>
    [ObservableProperty]
    private string _agentUserId = string.Empty;

    /// <summary>
    /// _workspaceKey
    /// </summary>
    [ObservableProperty]
    private string _workspaceKey = string.Empty;

    /// <summary>
    /// _isAgentAuthenticated
    /// </summary>
    [ObservableProperty]
    private bool _isAgentAuthenticated;

    /// <summary>
    /// _isActivatePageVisible
    /// </summary>
    [ObservableProperty]
    private bool _isActivatePageVisible = true;

    /// <summary>
    /// _isExistingUserWarningVisible
    /// </summary>
    [ObservableProperty]
    private bool _isExistingUserWarningVisible;

    /// <summary>
    /// _isForgotKeyPageVisible
    /// </summary>
    [ObservableProperty]
    private bool _isForgotKeyPageVisible;

    /// <summary>
    /// _lastMachineUsed
    /// </summary>
    [ObservableProperty]
    private string _lastMachineUsed = string.Empty;

    /// <summary>
    /// _requestedLicenseKey
    /// </summary>
    [ObservableProperty]
    private string _requestedLicenseKey = string.Empty;

    /// <summary>
    /// _isRetryAAOrSSOButtonVisible
    /// </summary>
    [ObservableProperty]
    private bool _isRetryAAOrSSOButtonVisible;

    /// <summary>
    /// _isRetryAAButtonVisible
    /// </summary>
    [ObservableProperty]
    private bool _isRetryAAButtonVisible;

    /// <summary>
    /// _isRetrySingleSignOnActivationButtonVisible
    /// </summary>
    [ObservableProperty]
    private bool _isRetrySingleSignOnActivationButtonVisible;

    /// <summary>
    /// _isSingleSignOnActivationButtonVisible.
    /// </summary>
    [ObservableProperty]
    private bool _isSingleSignOnActivationButtonVisible;

    /// <summary>
    /// _isSingleSignOnAuthenticationTypeGridVisible.
    /// </summary>
    [ObservableProperty]
    private bool _isSingleSignOnAuthenticationTypeGridVisible = true;

    /// <summary>
    /// _isRetryActivateLabelVisible
    /// </summary>
    [ObservableProperty]
    private bool _isRetryActivateLabelVisible;
    
    /// <summary>
    /// _isSingleSignOnActivationButtonEnabled
    /// </summary>
    [ObservableProperty]
    private bool _isSingleSignOnActivationButtonEnabled = true;

    /// <summary>
    /// _isRetrySingleSignOnActivationButtonEnabled
    /// </summary>
    [ObservableProperty]
    private bool _isRetrySingleSignOnActivationButtonEnabled = true;

    /// <summary>
    /// _isRetryAAOrSSOButtonEnabled
    /// </summary>
    [ObservableProperty]
    private bool _isRetryAAOrSSOButtonEnabled = true;

    /// <summary>
    /// _tcs
    /// </summary>
    private TaskCompletionSource<bool> _tcs;
    private readonly ILogger _logger;
    private readonly IThreadDispatcher _threadDispatcher;
    /// <summary>
    /// The message handlers route their bound-property changes through this dispatcher's
    /// BeginInvoke, either directly or via ClearActivateState.
    /// </summary>
    private readonly IDispatcher _uiDispatcher;
    private readonly IAgentService _agentService;
    private readonly ICommonSettings _commonSettings;
    private readonly ITelemetryService _telemetryService;
    private readonly IMachineInfoService _machineInfoService;
    private readonly IModelService _modelService;
    private readonly IAppLaunchManagerService _launchManagerService;
    private readonly IWindowsUserProfileService _windowsUserProfileService;
    private readonly IRestApiClient _apiClient;
    /// <summary>
    /// Starts each activation flow, receives the user's answer to the existing-user warning, and
    /// supplies CurrentActivationMechanism when that warning is cancelled.
    /// </summary>
    private readonly IAgentActivationService _agentActivationService;
    private readonly ISingleSignOnService _singleSignOnService;
    /// <summary>
    /// Supplies ActivationMechanismFromRegistry, which the UI-state handler reads to pick the retry
    /// button offered.
    /// </summary>
    private readonly IAgentWorkspaceConfigurationHelper _agentWorkspaceConfigService;

    /// <summary>
    /// Initializes a new instance of the <see cref="AuthenticationPageViewModel"/> class.
    /// </summary>
    public AuthenticationPageViewModel(
        ISingleSignOnService singleSignOnService,
        ILogger logger,
        IMessenger messenger,
        IThreadDispatcher threadDispatcher,
        IDispatcher dispatcher,
        IAgentService agentService,
        ICommonSettings commonSettings,
        IMachineInfoService machineInfoService,
        ITelemetryService telemetryService,
        IModelService modelService,
        IAppLaunchManagerService launchManagerService,
        IWindowsUserProfileService windowsUserProfileService,
        IRestApiClient restApiClient,
        IAgentActivationService agentActivationService,
        IAgentWorkspaceConfigurationHelper agentWorkspaceConfigurationHelper)
    {
        _logger = logger;
        _threadDispatcher = threadDispatcher;
        _uiDispatcher = dispatcher;
        _agentService = agentService;
        _commonSettings = commonSettings;
        _telemetryService = telemetryService;
        _machineInfoService = machineInfoService;
        _modelService = modelService;
        _launchManagerService = launchManagerService;
        _windowsUserProfileService = windowsUserProfileService;
        _apiClient = restApiClient;
        _agentActivationService = agentActivationService;
        _singleSignOnService = singleSignOnService;
        _agentWorkspaceConfigService = agentWorkspaceConfigurationHelper;
        // Messenger must be assigned before RegisterAll below, because registration goes through
        // this property.
        Messenger = messenger;

        // RegisterAll subscribes this instance to all six IRecipient<T> message types it
        // implements, so messages can be delivered as soon as construction ends, possibly before
        // the view has set View or FocusWorkspaceIdTextBox.
        Messenger.RegisterAll(this);
    }

    /// <summary>
    /// Message from IAgentActivationService for updating the UI state of AuthenticationPage (ex: retry button visibility).
    /// </summary>
    /// <param name="message"></param>
    public void Receive(UpdateAuthenticationPageUIStateMessage message)
    {
        // The whole decision runs inside the queued UI callback, so the registry value is read
        // when the callback runs, not when the message was sent.
        _uiDispatcher.BeginInvoke(() =>
        {
            ActivationMechanism activationMechanism = message.ActivationMechanism;

            // This stored mechanism only changes the outcome in cases 2 to 4; cases 1, 5 and 6
            // ignore it.
            ActivationMechanism activationMechanismFromRegistry =
                _agentWorkspaceConfigService.ActivationMechanismFromRegistry;

            _logger.Information(
                "AuthenticationPageViewModel: Received UpdateAuthenticationPageUIStateMessage. " +
                $"ActivationMechanism (from Message: {activationMechanism}, from Registry: {activationMechanismFromRegistry}), " +
                $"IsFallbackFromSingleSignOn: {message.IsFallbackFromSingleSignOn}");

            // Case 1: fallback from SSO activation, offer to retry SSO.
            if (message.IsFallbackFromSingleSignOn)
            {
                // This is checked first, so the flag wins over any mechanism;
                // NavigateBackToActivate sends it as true whenever the current mechanism is
                // OktaSSO.
                IsSingleSignOnAuthenticationTypeGridVisible = false;
                IsSingleSignOnActivationButtonVisible = false;
                IsRetryAAOrSSOButtonVisible = false;
                IsRetryAAButtonVisible = false;
                IsRetryActivateLabelVisible = true;
                IsRetrySingleSignOnActivationButtonVisible = true;

                return;
            }

            // Case 2: message is SingleSignOnUser type and no activation mechanism is stored in the registry
            if (activationMechanism == ActivationMechanism.UserKey
                && activationMechanismFromRegistry == ActivationMechanism.Unknown)
            {
                // With nothing recorded in the registry, only the combined AA-or-SSO retry button
                // and the retry label are shown.
                IsSingleSignOnAuthenticationTypeGridVisible = false;
                IsSingleSignOnActivationButtonVisible = false;
                IsRetryAAOrSSOButtonVisible = true;
                IsRetryAAButtonVisible = false;
                IsRetryActivateLabelVisible = true;
                IsRetrySingleSignOnActivationButtonVisible = false;

                return;
            }

            // Case 3: message is SingleSignOnUser type, the retry option follows the registry
            if (activationMechanism == ActivationMechanism.UserKey)
            {
                // Each registry value maps to at most one retry button: Unknown gives AA-or-SSO,
                // AutoUser gives the AA retry, and OktaSSO gives the SSO retry.
                IsSingleSignOnAuthenticationTypeGridVisible = false;
                IsSingleSignOnActivationButtonVisible = false;
                IsRetryAAOrSSOButtonVisible =
                    activationMechanismFromRegistry == ActivationMechanism.Unknown;
                IsRetryAAButtonVisible =
                    activationMechanismFromRegistry == ActivationMechanism.AutoUser;
                IsRetrySingleSignOnActivationButtonVisible =
                    activationMechanismFromRegistry == ActivationMechanism.OktaSSO;

                // This reads back the three properties just set in this callback, so it must stay
                // after them. For example, a registry value of UserKey matches none of the three
                // buttons, which leaves all of them false and hides the label too.
                IsRetryActivateLabelVisible =
                    IsRetryAAOrSSOButtonVisible ||
                    IsRetryAAButtonVisible ||
                    IsRetrySingleSignOnActivationButtonVisible;

                return;
            }

            // Case 4: message is AutoUser type, retry with SSO when the registry holds SingleSignOn, otherwise retry AA
            if (activationMechanism == ActivationMechanism.AutoUser)
            {
                // A registry value of OktaSSO selects the SSO retry; every other registry value,
                // Unknown included, selects the AA retry. The label is shown either way.
                bool isSingleSignOn = activationMechanismFromRegistry == ActivationMechanism.OktaSSO;

                IsSingleSignOnAuthenticationTypeGridVisible = false;
                IsSingleSignOnActivationButtonVisible = false;
                IsRetryAAOrSSOButtonVisible = false;
                IsRetryAAButtonVisible = isSingleSignOn == false;
                IsRetrySingleSignOnActivationButtonVisible = isSingleSignOn;
                IsRetryActivateLabelVisible = true;

                return;
            }

            // Case 5: message is SingleSignOn type, show SingleSignOn options grid
            if (activationMechanism == ActivationMechanism.OktaSSO)
            {
                // This restores the SSO grid and its activation button and hides every retry
                // control; the grid matches its initial value, while the button starts out hidden.
                IsSingleSignOnAuthenticationTypeGridVisible = true;
                IsSingleSignOnActivationButtonVisible = true;
                IsRetryAAOrSSOButtonVisible = false;
                IsRetryAAButtonVisible = false;
                IsRetryActivateLabelVisible = false;
                IsRetrySingleSignOnActivationButtonVisible = false;

                return;
            }

            // Case 6: message is ActivationMechanism.None or any other value
            IsSingleSignOnAuthenticationTypeGridVisible = false;
            // Any mechanism not matched above ends here and is offered the combined AA-or-SSO
            // retry; this includes Unknown whenever the registry holds something other than
            // Unknown.
            IsSingleSignOnActivationButtonVisible = false;
            IsRetryAAOrSSOButtonVisible = true;
            IsRetryAAButtonVisible = false;
            IsRetryActivateLabelVisible = true;
            IsRetrySingleSignOnActivationButtonVisible = false;

            return;
        });
    }

    /// <summary>
    /// Received deactivate Agent
    /// </summary>
    public void Receive(AgentDeactivateMessage message)
    {
        // ClearAllFields is true, so the user id and workspace key are emptied as well as the
        // panel state.
        var modelParams = new NavigateBackToActivateModel { ClearAllFields = true };
        _uiDispatcher.BeginInvoke(() =>
        {
            // Both busy-indicator writes happen in this one UI callback. ClearActivateState inside
            // NavigateBackToActivate queues its own BeginInvoke, so the field clearing runs only
            // after IsBusyIndicatorVisible is false again.
            IsBusyIndicatorVisible = true;
            IsAgentAuthenticated = false;
            NavigateBackToActivate(modelParams);
            IsBusyIndicatorVisible = false;
            return;
        });
    }

    /// <summary>
    /// Received login Agent
    /// </summary>
    public void Receive(AgentLoginMessage message)
    {
        _uiDispatcher.BeginInvoke(() =>
        {
            // The assignment's value, true, becomes the lambda's result; this handler ignores what
            // BeginInvoke returns.
            return IsAgentAuthenticated = true;
        });
    }

    /// <summary>
    /// Received busy indicator state based on message
    /// </summary>
    public void Receive(AuthenticationPageBusyIndicatorStateMessage message)
    {
        _uiDispatcher.BeginInvoke(() =>
        {
            // The message's visibility is applied as-is, so the last message processed decides the
            // indicator's state.
            IsBusyIndicatorVisible = message.IsVisible;
        });
        // This log runs on the calling thread immediately, so it can be written before the queued
        // visibility change takes effect.
        _logger.Debug($"AuthenticationPageViewModel.Receive(BusyIndicatorStateMessage) called with {message.IsVisible} from {message.CallerName}");
    }

    /// <summary>
    /// Received message to clear activate text boxes.
    /// </summary>
    public void Receive(ClearActivateFieldsMessage message)
    {
        // No dispatch is needed here because ClearActivateState queues the UI changes itself.
        ClearActivateState(message.ClearInputFields);
    }

    /// <summary>
    /// Received message to show Agent activated warning.
    /// </summary>
    public void Receive(ShowExistingUserWarningMessage message)
    {
        // Only the displayed machine and key are set here; the warning panel itself is switched on
        // by ShowExistingActivatedWarningAsync in a separate queued callback.
        _uiDispatcher.BeginInvoke(() =>
        {
            LastMachineUsed = message.LastMachineUsed;
            RequestedLicenseKey = message.ActivationKeyUsed;
        });

        // Task.Run lets the handler return at once while the user decides; the returned task is
        // not awaited.
        Task.Run(async () =>
        {
            // The result is true after Continue and false after Cancel. If NavigateBackToActivate
            // cancels the source instead, this await throws and the activation service is never
            // told.
            bool isContinueToActivation = await ShowExistingActivatedWarningAsync();
            _logger.Debug($"AuthenticationPageViewModel.Receive(ShowExistingUserWarningMessage) isContinueToActivation {isContinueToActivation}");
            await _agentActivationService.ContinueActivationOnMachineFound(isContinueToActivation);
        });
    }

    /// <summary>
    /// Activate input from View
    /// </summary>
    /// <returns></returns>
    [RelayCommand]
    public async Task ActivateWithSingleSignOn()
    {
        try
        {
            // All three SSO-related buttons are disabled before the call so another activation
            // cannot be started from them while this one runs.
            IsSingleSignOnActivationButtonEnabled = false;
            IsRetryAAOrSSOButtonEnabled = false;
            IsRetrySingleSignOnActivationButtonEnabled = false;
            await _agentActivationService.InitiateSingleSignOnActivation();

            // Wait a little to prevent the SSO activation button from flashing with a quick click
            await Task.Delay(2000);
        }
        catch (Exception ex)
        {
            _logger.Error($"AuthenticationPageViewModel.ActivateWithSingleSignOn() error {ex.Message}");
        }
        finally
        {
            // The finally block re-enables all three buttons after success, after an exception, or
            // once the 2-second delay ends.
            IsSingleSignOnActivationButtonEnabled = true;
            IsRetryAAOrSSOButtonEnabled = true;
            IsRetrySingleSignOnActivationButtonEnabled = true;
        }
    }

    /// <summary>
    /// Activate input from View
    /// </summary>
    /// <returns></returns>
    [RelayCommand]
    private async Task ActivateKey(ActivationMechanism activationMechanism)
    {
        // Trim leading & trailing spaces
        WorkspaceKey = WorkspaceKey.Trim();
        // Trimming before the empty check means input of only spaces, for example "   ", becomes
        // "" and is rejected below; the trimmed values are also written back to the bound
        // properties.
        AgentUserId = AgentUserId.Trim();

        // AutoUser ignores the typed fields. Any mechanism other than AutoUser and UserKey does
        // nothing here, because SSO is started by ActivateWithSingleSignOn instead.
        if (activationMechanism == ActivationMechanism.AutoUser)
        {
            await _agentActivationService.InitiateAutoUserActivation();
        }
        else if (activationMechanism == ActivationMechanism.UserKey)
        {
            // If either field is empty, a NotificationMessage is sent and the activation service
            // is not called.
            if (string.IsNullOrEmpty(WorkspaceKey) || string.IsNullOrEmpty(AgentUserId))
            {
                Messenger.Send(new NotificationMessage("One or more fields are empty."));
                return;
            }
            await _agentActivationService.InitiateUserKeyActivation(WorkspaceKey, AgentUserId);
        }
    }

    /// <summary>
    /// OnForgotKey clicked from View
    /// </summary>
    [RelayCommand]
    private void ForgotKey()
    {
        // Swaps panels; NavigateBackToActivate reverses this swap.
        IsForgotKeyPageVisible = true;
        // Changing this property also runs OnIsActivatePageVisibleChanged, which invokes the focus
        // callback.
        IsActivatePageVisible = false;
    }

    /// <summary>
    /// OnGoBack clicked from View
    /// </summary>
    [RelayCommand]
    private void NavigateBackToActivate(NavigateBackToActivateModel model)
    {
        _logger.Debug($"AuthenticationPageViewModel.NavigateBackToActivate(ClearAllFields: {model.ClearAllFields}, WasCancelledOnMachineFound: {model.WasCancelledOnMachineFound}) called");

        try
        {
            // ClearActivateState queues its changes, while the three assignments below run
            // immediately; two of them, IsActivatePageVisible and IsExistingUserWarningVisible,
            // are set again by the queued callback.
            ClearActivateState(model.ClearAllFields);

            IsActivatePageVisible = true;
            IsForgotKeyPageVisible = false;
            IsExistingUserWarningVisible = false;

            // Cancelling makes the pending await in Receive(ShowExistingUserWarningMessage) throw,
            // so no answer is forwarded. TrySetCanceled returns false when Continue or Cancel has
            // already completed the task, which is why the log calls it not an error. _tcs is not
            // reset, so later calls also get false.
            if (_tcs is not null)
            {
                bool canceStatus = _tcs.TrySetCanceled();
                _logger.Debug($"AuthenticationPageViewModel.NavigateBackToActivate() _tcs cancel status {canceStatus}, not an error");
            }
        }
        catch (Exception ex)
        {
            _logger.Error($"AuthenticationPageViewModel.NavigateBackToActivate() {ex.Message}");
        }
        finally
        {
            // UpdateAuthenticationPageUIStateMessage should be sent when the agent activation is canceled
            // from the 'Existing User Activated' warning message screen.
            if (model.WasCancelledOnMachineFound)
            {
                // Because this sits in finally, it also runs after an exception above. The message
                // is delivered back to this instance's own UI-state handler: OktaSSO sets the
                // fallback flag and selects case 1, and any other mechanism goes through cases 2
                // to 6.
                ActivationMechanism activationMechanism = _agentActivationService.CurrentActivationMechanism;

                Messenger.Send(new UpdateAuthenticationPageUIStateMessage(
                    activationMechanism,
                    /*isFallbackFromSingleSignOn*/activationMechanism == ActivationMechanism.OktaSSO));
            }
        }
    }

    /// <summary>
    /// OnContinueActivateOnExistingSession clicked from View
    /// </summary>
    [RelayCommand]
    private void ContinueActivateOnExistingSession()
    {
        _logger.Debug("AuthenticationPageViewModel.ContinueActivateOnExistingSession() called");

        // Used only on the fallback paths below, to reset the page with both input fields cleared.
        var modelParams = new NavigateBackToActivateModel { ClearAllFields = true };

        try
        {
            // Only a pending task can take the answer; a null _tcs, or one already cancelled or
            // completed, falls through to the else branch.
            if (_tcs is not null && !_tcs.Task.IsCompleted)
            {
                // Completing with true resumes the Task.Run continuation, which forwards true to
                // ContinueActivationOnMachineFound; this method leaves the warning panel as it is.
                bool setResultStatus = _tcs.TrySetResult(true);
                _logger.Debug($"AuthenticationPageViewModel.ContinueActivateOnExistingSession() _tcs setResult `continue` status {setResultStatus}, not an error");
            }
            else
            {
                _logger.Debug("AuthenticationPageViewModel.ContinueActivateOnExistingSession() The task was already completed or null, try activating again.");
                // With no pending warning, the page returns to activation with cleared fields so
                // the user starts over.
                NavigateBackToActivate(modelParams);
            }
        }
        catch (Exception ex)
        {
            _logger.Error($"AuthenticationPageViewModel.ContinueActivateOnExistingSession() {ex.Message}");
            NavigateBackToActivate(modelParams);
        }
    }

    /// <summary>
    /// OnCancelActivateOnExistingSession clicked from View
    /// </summary>
    [RelayCommand]
    private void CancelActivateOnExistingSession()
    {
        _logger.Debug("AuthenticationPageViewModel.CancelActivateOnExistingSession() called");

        try
        {
            if (_tcs is not null && !_tcs.Task.IsCompleted)
            {
                // False is forwarded by the waiting continuation to
                // ContinueActivationOnMachineFound as "do not continue".
                bool setResultStatus = _tcs.TrySetResult(false);
                _logger.Debug($"AuthenticationPageViewModel.CancelActivateOnExistingSession() _tcs setResult `cancel` status {setResultStatus}, not an error");
            }
        }
        catch (Exception ex)
        {
            _logger.Error($"AuthenticationPageViewModel.CancelActivateOnExistingSession() {ex.Message}");
        }
        finally
        {
            var modelParams = new NavigateBackToActivateModel { ClearAllFields = true };
            // This always runs. The source is already completed by then, so TrySetCanceled inside
            // returns false, and WasCancelledOnMachineFound stays false, so no UI-state message is
            // sent from this path.
            NavigateBackToActivate(modelParams);
        }
    }

    /// <summary>
    /// OnClick 'Activate with SSO instead' button on Activate page.
    /// </summary>
    [RelayCommand]
    private async Task ActivateAAOrSSO()
    {
        try
        {
            // The service chooses between auto-user and SSO activation; failures are only logged.
            await _agentActivationService.DetermineAndInitiateAAOrSSOAuthentication();
        }
        catch (Exception ex)
        {
            _logger.Error($"AuthenticationPageViewModel.ActivateAAOrSSO() {ex.Message}");
        }
    }

    /// <summary>
    /// Reset AuthenticationPageViewModel to startup state.
    /// </summary>
    /// <param name="clearInputFields">True to clear WorkspaceKey & AgentUserId fields.</param>
    private void ClearActivateState(bool clearInputFields = false)
    {
        // Only the properties below are reset; RequestedLicenseKey, IsForgotKeyPageVisible, the
        // busy indicator and all SSO and retry flags keep their values.
        _uiDispatcher.BeginInvoke(() =>
        {
            IsExistingUserWarningVisible = false;
            IsActivatePageVisible = true;
            LastMachineUsed = string.Empty;

            // The default of false keeps the typed user id and workspace key;
            // ClearActivateFieldsMessage and the go-back paths decide this.
            if (clearInputFields)
            {
                AgentUserId = string.Empty;
                WorkspaceKey = string.Empty;
            }
        });
    }

    /// <summary>
    /// Show warning that Agent is activated on another machine.
    /// </summary>
    /// <returns></returns>
    private Task<bool> ShowExistingActivatedWarningAsync()
    {
        _logger.Debug($"AuthenticationPageViewModel.ShowExistingActivatedWarningAsync()");
        try
        {
            // The panel switch is queued, while the source is created right away on the calling
            // thread.
            _uiDispatcher.BeginInvoke(() =>
            {
                IsActivatePageVisible = false;
                IsSingleSignOnAuthenticationTypeGridVisible = false;
                IsExistingUserWarningVisible = true;
            });

            // Each call creates a new source, so only the latest warning's task can be completed
            // by the Continue and Cancel commands.
            _tcs = new TaskCompletionSource<bool>();

            return _tcs.Task;
        }
        catch (Exception ex)
        {
            _logger.Error($"AuthenticationPageViewModel.ShowExistingActivatedWarningAsync() {ex.Message}");

            // On an exception the answer is false, which the caller forwards as "do not continue".
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// OnIsActivatePageVisiblePropertyChanged event signaling for ViewModel to View.
    /// </summary>
    /// <param name="value"></param>
    partial void OnIsActivatePageVisibleChanged(bool value)
    {
        // The callback may still be null before the view assigns it, and the null-conditional then
        // skips the call; it runs on every change of the property, hiding as well as showing.
        FocusWorkspaceIdTextBox?.Invoke();
    }
}
