/*
 * Drives the deactivation page: the user can confirm deactivation or cancel back to Home, and an
 * expired-login message forces deactivation with a user-facing notice. The constructor subscribes
 * the view model to the messenger, which then delivers login and login-expired messages to the two
 * Receive methods. Both the confirm and expiry paths end in DeactivateAsync, which hands the work
 * to the activation service without waiting for it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Elrinex.Desktop.App.Messages;
using Elrinex.Desktop.App.Services;
using Elrinex.Desktop.App.Views;
using Elrinex.Desktop.Common;
using Elrinex.Desktop.Common.Extensions;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Elrinex.Desktop.Common.Services;
using Serilog;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Elrinex.Desktop.App.ViewModels;
[ObservableRecipient]
public partial class DeactivatePageViewModel : ObservableObject, IRecipient<AgentLoginMessage>
                                             , IRecipient<AgentLoginExpiredMessage>
{
    private readonly ILogger _logger;
    private readonly IThreadDispatcher _threadDispatcher;
    private readonly IAgentService _agentService;
    private readonly ITelemetryService _telemetryService;
    private readonly IDispatcher _uiDispatcher;
    private readonly IUserContextService _credentialCache;
    private readonly IMachineInfoService _machineInfoService;
    private readonly IAgentActivationService _agentActivationService;

    [ObservableProperty]
    private bool _isBusyIndicatorVisible;
    private AgentInfo _currentAgent;
    private string _workspaceKey = string.Empty;

    public DeactivatePageViewModel(IMessenger messenger, ILogger logger, IThreadDispatcher threadDispatcher, IAgentService agentService, ITelemetryService telemetryService, IDispatcher dispatcher, IUserContextService credentialCache, IMachineInfoService machineInfoService, IAgentActivationService agentActivationService)
    {
        Messenger = messenger;
        _logger = logger;
        _threadDispatcher = threadDispatcher;
        _agentService = agentService;
        _telemetryService = telemetryService;
        _uiDispatcher = dispatcher;
        _credentialCache = credentialCache;
        _machineInfoService = machineInfoService;
        _agentActivationService = agentActivationService!;
        // Subscribes this instance to both implemented message types. Without it, neither Receive
        // method would be called, and login expiry would trigger no deactivation.
        messenger.RegisterAll(this);
    }

    public void Receive(AgentLoginExpiredMessage message)
    {
        // Any expiry reason not listed here gets the generic session-expired text.
        var reason = message.Reason switch
        {
            ExpiryReason.LoggedInOnOtherMachine => "You have logged in on another machine",
            ExpiryReason.Disabled => "Your credentials are disabled",
            ExpiryReason.UserDisabled => "User is disabled",    
            ExpiryReason.UserNotFound => "User not found",
            _ => "Your session has expired",
        };

        // The notification is queued on the UI dispatcher, and deactivation below starts without
        // waiting for it to be shown.
        _uiDispatcher.BeginInvoke(() =>
        {
            Messenger.Send(new NotificationMessage(reason));
        });

        // The enum name becomes the reason string. The true flag selects the forced path, and the
        // returned task is not awaited.
        DeactivateAsync(message.Reason.ToString(), true);
    }

    public void Receive(AgentLoginMessage message)
    {
        // Stores the agent and workspace key from the latest login, replacing any earlier values.
        _currentAgent = message.Agent;
        _workspaceKey = message.WorkspaceKey;
    }

    [RelayCommand]
    private void ConfirmDeactivate()
    {
        // A user-confirmed deactivation takes the non-forced path, with the User logout reason as
        // its text.
        DeactivateAsync(LogoutReason.User.ToString(), false);
    }

    [RelayCommand]
    private void CancelDeactivate()
    {
        _logger.Information($"{nameof(DeactivatePageViewModel)}.{nameof(CancelDeactivate)}() called");
        // Cancelling only navigates Home; no deactivation call is made.
        Messenger.Send(new PageNavigationMessage(PageNavigationTarget.Home));
    }

    /// <summary>
    /// Always returns a completed task, so callers never wait on the service's work.
    /// </summary>
    private Task DeactivateAsync(string reason, bool isForced)
    {
        try
        {
            if (isForced)
            {
                _agentActivationService.ForceDeactivate(false, reason);                
            }
            else
            {
                // The service task is discarded, not awaited, so this method returns before the
                // deactivation finishes.
                _ = _agentActivationService.DeactivateAsync(reason);
            }
        }
        catch (Exception ex)
        {
            _logger.Error($"{nameof(DeactivatePage)}.{nameof(DeactivateAsync)}() error {ex.Message}");
        }

        return Task.CompletedTask;
    }
}
