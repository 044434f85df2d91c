/*
 * A view model for the help page that shows live system readings and runs three troubleshooting
 * actions. It subscribes to four messenger message types, each covering CPU, memory and frame-drop
 * counters, the selected input device, mute state, or battery power. Each handler copies values
 * onto bound properties through the UI dispatcher. The relay commands run their work off the
 * caller's thread: the compatibility check and the audio pipeline restart go through the thread
 * dispatcher with a busy indicator shown, and opening the support page goes through Task.Run.
 * Results come back to the app as notification and navigation messages.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Elrinex.Desktop.App.Messages;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.App.ViewModels;

[ObservableRecipient]
public partial class HelpPageViewModel :
    ObservableObject,
    IRecipient<PerformanceCounterMessage>,
    IRecipient<InputDeviceChangedMessage>,
    IRecipient<VolumeNotificationMessage>,
    IRecipient<BatteryStatusMessage>
{
    private readonly Serilog.ILogger _logger;
    private readonly IThreadDispatcher _threadDispatcher;
    /// <summary>
    /// Every property update from the message handlers goes through this dispatcher's BeginInvoke,
    /// because messages can arrive on any thread while the bound properties belong to the UI.
    /// </summary>
    private readonly IDispatcher _uiDispatcher;
    private readonly IAudioPipelineService _audioPipelineService;
    private readonly IMachineInfoService _machineInfoService;
    private readonly ITelemetryService _telemetryService;
    private readonly ICompatibilityService _compatibilityService;

    [ObservableProperty]
    private AudioDeviceInfo _selectedInputDevice;

    [ObservableProperty]
    private int _systemCpuUsage;

    [ObservableProperty]
    private int _frameDropCount;

    [ObservableProperty]
    private int _systemMemoryUsageDisplay;

    [ObservableProperty]
    private bool _isTotalMemorySufficient;

    [ObservableProperty]
    private bool _isInputMicrophoneSupported;

    [ObservableProperty]
    private bool _isMachinePluggedIn;

    [ObservableProperty]
    private bool _isElrinexMicMuted;

    [ObservableProperty]
    private bool _isElrinexSpeakerMuted;

    [ObservableProperty]
    private bool _isSelectedInputDeviceMuted;

    /// <summary>
    /// The starting text "unmuted." matches the default false of the mute flag, so the label is
    /// consistent before any mute message arrives.
    /// </summary>
    [ObservableProperty]
    private string _micTroubleshootLabel = "unmuted.";

    [ObservableProperty]
    private bool _isBusyIndicatorVisible;

    [ObservableProperty]
    private string _busyContent = "Restarting Audio...";

    [ObservableProperty]
    private bool _isIncompatibleSystemMemoryIconVisible;

    public HelpPageViewModel(
        Serilog.ILogger logger,
        IThreadDispatcher threadDispatcher,
        IDispatcher dispatcher,
        IAudioPipelineService audioPipelineService,
        ITelemetryService telemetryService,
        IMachineInfoService machineInfoService,
        ICompatibilityService compatibilityService,
        IMessenger messenger)
    {
        // The Messenger property comes from the ObservableRecipient attribute. It must be set
        // before RegisterAll, which subscribes this instance to every message type it implements
        // IRecipient for.
        Messenger = messenger;
        _logger = logger;
        _threadDispatcher = threadDispatcher;
        _uiDispatcher = dispatcher;
        _audioPipelineService = audioPipelineService;
        _machineInfoService = machineInfoService;
        _telemetryService = telemetryService;
        _compatibilityService = compatibilityService;

        Messenger.RegisterAll(this);
    }

    /// <summary>
    /// Called when PerformanceCounterMessage is sent to messageBus.
    /// </summary>
    /// <param name="message">PerformanceCounterMessage</param>
    public void Receive(PerformanceCounterMessage message)
    {
        // BeginInvoke queues the update without waiting, so the sender's thread is not blocked.
        // All three counters are set together in one UI callback.
        _uiDispatcher.BeginInvoke(() =>
        {
            SystemCpuUsage = message.CpuSystemUsage;
            FrameDropCount = message.PerformanceInfo.TotalFrameDrops;
            SystemMemoryUsageDisplay = message.SystemMemoryUsage;
        });
    }

    /// <summary>
    /// Receives message when the selected input device has changed in the main window.
    /// </summary>
    /// <param name="message">InputDeviceChangedMessage holding the new selected input device.</param>
    public void Receive(InputDeviceChangedMessage message)
    {
        _uiDispatcher.BeginInvoke(() =>
        {
            SelectedInputDevice = message.SelectedInputDevice;
        });
    }

    /// <summary>
    /// Receives message when the battery's status has changed.
    /// </summary>
    /// <param name="message">BatteryStatusMessage containing battery status.</param>
    public void Receive(BatteryStatusMessage message)
    {
        _uiDispatcher.BeginInvoke(() =>
        {
            IsMachinePluggedIn = message.IsPluggedIn;
        });
    }

    /// <summary>
    /// Receives messages pertaining to mute events for elrinex' microphone, speakers and the selected input device.
    /// </summary>
    /// <param name="message">VolumeNotificationMessage, containing information about the mute state and about what enpoint change received (elrinex mic, elrinex speakers or physical input audio device).</param>
    public void Receive(VolumeNotificationMessage message)
    {
        _uiDispatcher.BeginInvoke(() =>
        {
            // Each message changes only the flag for its own device type. Any other device type
            // falls through the switch and changes nothing.
            switch (message.DeviceType)
            {
                case VolumeNotificationDeviceType.ElrinexMic:
                    IsElrinexMicMuted = message.IsMuted;
                    break;
                case VolumeNotificationDeviceType.ElrinexSpeaker:
                    IsElrinexSpeakerMuted = message.IsMuted;
                    break;
                case VolumeNotificationDeviceType.SelectedInputDevice:
                    IsSelectedInputDeviceMuted = message.IsMuted;
                    break;
            }
        });
    }

    /// <summary>
    /// The ObservableProperty generator calls this hook only when the selected device's mute flag
    /// actually changes value. Setting the same value twice leaves the label alone.
    /// </summary>
    partial void OnIsSelectedInputDeviceMutedChanged(bool value)
    {
        _uiDispatcher.BeginInvoke(() =>
        {
            // Updated the mic button based on value update.
            MicTroubleshootLabel = value ? "muted." : "unmuted.";
        });
    }

    [RelayCommand]
    public async Task CheckCompatibility()
    {
        await _threadDispatcher.Post(async () =>
        {
            try
            {
                IsBusyIndicatorVisible = true;
                _compatibilityService.Run();
                // The short pause after the synchronous Run keeps the busy indicator visible for
                // at least that long before the page switches.
                await Task.Delay(300);
                // Both messages are sent from the UI thread, because the navigation message leads
                // to a page change. The notification is sent first, then the compatibility page is
                // shown.
                _uiDispatcher.BeginInvoke(() =>
                {
                    Messenger.Send(new NotificationMessage("Compatibility check complete"));
                    Messenger.Send(new DisplayCompatibilityPageMessage());
                });
            }
            catch (Exception ex)
            {
                _logger.Error("Help.CheckCompatibility() :: {Message}", ex.Message);
            }
            finally
            {
                // This runs on success and on failure, so the busy indicator is never left on
                // after the check ends.
                IsBusyIndicatorVisible = false;
            }
        });
    }

    /// <summary>
    /// Restarts audio pipeline.
    /// </summary>
    [RelayCommand]
    public void RestartAudioPipeline()
    {
        _threadDispatcher.Post(() =>
        {
            try
            {
                IsBusyIndicatorVisible = true;
                var restartEvent = new AudioPipelineManualRestartEvent();
                var stopwatch = Stopwatch.StartNew();
                _logger.Information("Help.RestartAudioPipeline() clicked :: Calling AudioPipelineService Restart");
                // The start event is logged before the restart. This way a restart that throws
                // still leaves a telemetry record, even though the dependency entry below is then
                // skipped.
                _telemetryService.LogEvent(restartEvent);

                _audioPipelineService.Restart();

                // Success is read from the service's running state after Restart returns, not from
                // Restart itself. A restart that completes but leaves the pipeline stopped counts
                // as a failure and sends no notification.
                var success = _audioPipelineService.IsAudioPipelineRunning;
                if (success)
                {
                    Messenger.Send(new NotificationMessage("Audio pipeline restarted"));
                }

                // Records how long the restart took and whether it succeeded, tied to the same
                // restart event logged earlier.
                _telemetryService.LogDependency(
                    restartEvent,
                    string.Empty,
                    nameof(RestartAudioPipeline),
                    stopwatch.Elapsed,
                    success);

                stopwatch.Stop();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Help.RestartAudioPipeline():: Failed to restart audio pipeline");
            }
            finally
            {
                IsBusyIndicatorVisible = false;
            }
        });
    }

    [RelayCommand]
    public void VisitElrinexSupport()
    {
        // The page is opened on a thread-pool task, so the click handler returns at once and a
        // slow shell launch does not stall the UI.
        Task.Run(() =>
        {
            try
            {
                // UseShellExecute must be true for a web address to open in the default browser.
                // Without it, Process.Start tries to run the string as an executable.
                var sInfo = new ProcessStartInfo("https://help.support.example/docs") { UseShellExecute = true };
                Process.Start(sInfo);
            }
            catch (Exception ex)
            {
                // A failed launch is only logged. Nothing is shown to the user.
                _logger.Error(ex, ex.Message);
            }
        });
    }
}
