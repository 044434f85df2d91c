/*
 * Drives the auto-update toast. Each AutoUpdateToggleUiMessage from the messenger sets the two
 * text lines and decides which buttons show. The two commands send install and restart requests
 * back through the same messenger. The handler is registered in the constructor, so the toast
 * reacts only to messages sent after it is built.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Elrinex.Desktop.App.Messages;
using Elrinex.Desktop.Common.Models.AutoUpdate;
using Elrinex.Desktop.Common.Models.Telemetry.Events;

namespace Elrinex.Desktop.App.ViewModels;

public partial class AutoUpdateToastViewModel : ObservableObject
{
    /// <summary>
    /// The secondary line is cleared by each branch that rewrites the texts, except pending client
    /// restart, where it carries the update advisory.
    /// </summary>
    [ObservableProperty]
    private string _uiStateTextGray = string.Empty;

    [ObservableProperty]
    private string _uiStateTextWhite = string.Empty;

    [ObservableProperty]
    private bool _isUpdateNowButtonVisible = false;

    [ObservableProperty]
    private bool _isRestartNowButtonVisible = false;

    [ObservableProperty]
    private bool _isForceUpdateVisible = false;

    private IMessenger _messenger;

    public AutoUpdateToastViewModel(IMessenger messenger)
    {
        _messenger = messenger;
        _messenger.Register<AutoUpdateToggleUiMessage>(this, OnToogleUi);
    }

    public void OnToogleUi(object recipient, AutoUpdateToggleUiMessage message)
    {
        // The button flags are reset on every message before the switch, so only the matching case
        // can turn them back on. The restart button follows IsRestartRequired whatever the state.
        IsRestartNowButtonVisible = message.IsRestartRequired;
        IsUpdateNowButtonVisible = false;
        IsForceUpdateVisible = false;
        switch (message.State)
        {
            // Unknown without AppHasBeenUpdated, and any state not listed in the switch, leave
            // both text lines as the previous message set them.
            case AutoUpdateUiState.Unknown:
                if (message.AppHasBeenUpdated)
                {
                    UiStateTextGray = string.Empty;
                    UiStateTextWhite = message.IsRestartRequired
                        ? "Elrinex application has been updated to a newer version, please restart your machine."
                        : "Elrinex application has been updated to a newer version.";
                }

                break;
            case AutoUpdateUiState.DownloadCompletePendingUpdateWindow:
                UiStateTextGray = string.Empty;
                // Both times are joined through their default string conversion, so the shown
                // format is whatever StartTime and EndTime produce.
                UiStateTextWhite = "New version available, you can trigger update at " + message.StartTime + " to " + message.EndTime;
                break;
            case AutoUpdateUiState.DownloadCompletePendingClientRestart:
                UiStateTextGray = "Newer version of Elrinex is available, you are required to update at the earliest for improved audio performance.";
                UiStateTextWhite = "Please ensure you are not part of an active call.";
                IsUpdateNowButtonVisible = true;
                break;
            // Forced restart is the only state that shows both the force-update marker and the
            // update button.
            case AutoUpdateUiState.DownloadCompleteClientRestartForced:
                UiStateTextGray = string.Empty;
                UiStateTextWhite = $"force update at {message.StartTime}";
                IsForceUpdateVisible = true;
                IsUpdateNowButtonVisible = true;
                break;
        }
    }

    /// <summary>
    /// The command generated for this method lets the toast's button request an install tagged as a
    /// user choice.
    /// </summary>
    [RelayCommand]
    public void TriggerStartInstall()
    {
        _messenger.Send(new AutoUpdateStartInstallMessage(AutoUpdateTriggerReason.UserChoice));
    }

    [RelayCommand]
    public void TriggerRestartMachine()
    {
        _messenger.Send(new AutoUpdateRestartNowMessage());
    }
}
