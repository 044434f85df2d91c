/*
 * Mirrors audio, power, performance and device state that arrives through the messenger into
 * bindable properties for a debug page, and lets the user change the agent VAD, volume gain and
 * ALC settings. The constructor reads the saved settings, posts the device-default queries to the
 * background thread dispatcher, builds the option lists and registers for messages last. Most
 * Receive handlers marshal onto the UI dispatcher before setting properties, while the speaker,
 * microphone and synthesis handlers set them on the sending thread. Synthesis, input-device,
 * volume and microphone-default changes feed UpdateAppIcon, which sends the taskbar indicator
 * state. Setting changes are persisted, logged to telemetry, then followed by a pipeline restart
 * posted to the thread dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CoreAudioLib.Enums;
using Elrinex.Desktop.App.Messages;
using Elrinex.Desktop.Common;
using Elrinex.Desktop.Common.Extensions;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Elrinex.Desktop.Common.Models.UI;
using Elrinex.Desktop.Common.Services;
using Serilog;

namespace Elrinex.Desktop.App.ViewModels;

[ObservableRecipient]
public partial class DebugPageViewModel : ObservableObject,
    IRecipient<LatencyCalculationMessage>,
    IRecipient<AudioSessionChangedMessage>,
    IRecipient<BatteryStatusMessage>,
    IRecipient<PerformanceCounterMessage>,
    IRecipient<ElrinexSpeakerDefaultChangedMessage>,
    IRecipient<ElrinexMicrophoneDefaultChangedMessage>,
    IRecipient<SynthesisToggleChangedMessage>,
    IRecipient<VolumeNotificationMessage>,
    IRecipient<InputDeviceChangedMessage>
{
    private readonly ILogger _logger;
    /// <summary>
    /// Background queue: device queries, pipeline flag updates and pipeline restarts are posted
    /// here instead of running on the caller's thread.
    /// </summary>
    private readonly IThreadDispatcher _threadDispatcher;
    /// <summary>
    /// UI queue used by the message handlers and the latency toggle to apply property changes
    /// asynchronously through BeginInvoke.
    /// </summary>
    private readonly IDispatcher _uiDispatcher;
    private readonly IAudioPipelineService _audioPipelineService;
    private readonly ICommonSettings _commonSettings;
    private readonly ITelemetryService _telemetryService;
    
    /// <summary>
    /// Holds text such as "12 ms" from latency messages and is cleared when latency monitoring is
    /// switched off.
    /// </summary>
    [ObservableProperty] private string _averageLatencyDisplayText = string.Empty;

    [ObservableProperty]
    private bool _isElrinexSpeakerDefault;

    [ObservableProperty]
    private bool _isElrinexMicrophoneDefault;

    [ObservableProperty] private bool _isSelectedInputDeviceMuted;
    [ObservableProperty] private bool _isOnCall;
    [ObservableProperty] private bool _isMachinePluggedIn;
    [ObservableProperty] private bool _isLicensed;
    [ObservableProperty] private int _processCpuUsage;
    [ObservableProperty] private bool _isSynthesisEnabled;
    [ObservableProperty] private bool _isInputMicrophoneSupported;

    [ObservableProperty]
    private bool _isLatencyMonitoringEnabled;

    [ObservableProperty] private int _frameDropCount;

    /// <summary>
    /// Built from IsOnCall and the process name, giving either "On Call: &lt;process&gt;" or "Not
    /// on a call".
    /// </summary>
    [ObservableProperty] private string _isOnCallLabel = string.Empty;
    [ObservableProperty] private string _isOnCallProcessName = string.Empty;

    /// <summary>
    /// Filled once in the constructor with one item per AgentVad value, in Enum.GetValues order.
    /// </summary>
    [ObservableProperty]
    private List<AgentVadDisplayItem> _availableVads;

    [ObservableProperty]
    private AgentVadDisplayItem _selectedVad;

    [ObservableProperty]
    private List<AgentVolumeGainDisplayItem> _availableVolumeGains;

    [ObservableProperty]
    private AgentVolumeGainDisplayItem _selectedVolumeGain;

    [ObservableProperty]
    private bool _isALCEnabled;

    public DebugPageViewModel(
        IThreadDispatcher threadDispatcher,
        IDispatcher dispatcher,
        ILogger logger,
        IMessenger messenger,        
        ICommonSettings commonSettings,
        IAudioPipelineService audioPipelineService,
        ITelemetryService telemetryService,
        IAudioDiscoveryService audioDiscoveryService)
    {
        _logger = logger;
        _threadDispatcher = threadDispatcher;
        _uiDispatcher = dispatcher;
        Messenger = messenger;
        _audioPipelineService = audioPipelineService;
        _commonSettings = commonSettings;
        _telemetryService = telemetryService;

        // The generated setter runs OnIsLatencyMonitoringEnabledChanged only when the value
        // differs from the field's default of false, so the pipeline is told about it here only
        // when the saved setting is true.
        IsLatencyMonitoringEnabled = commonSettings.EnableLatencyMonitor;

        // The queried results are assigned on the background thread, which runs the Changed hooks
        // there, so a true value logs a warning and a telemetry event during startup.
        _threadDispatcher.Post(() =>
        {
            audioDiscoveryService.IsElrinexSpeakerDefaultOutputDevice(out _, out var isElrinexSpeakerDefault);
            IsElrinexSpeakerDefault = isElrinexSpeakerDefault;
            audioDiscoveryService.IsElrinexMicrophoneDefaultInputDevice(out _, out var isElrinexMicrophoneDefault);
            IsElrinexMicrophoneDefault = isElrinexMicrophoneDefault;
        });

        AvailableVads = new List<AgentVadDisplayItem>();

        foreach (var vad in Enum.GetValues(typeof(AgentVad)))
        {
            AvailableVads.Add(new AgentVadDisplayItem((AgentVad)vad));
        }

        AvailableVolumeGains = new List<AgentVolumeGainDisplayItem>();

        foreach (var volumeGain in Enum.GetValues(typeof(AgentVolumeGain)))
        {
            AvailableVolumeGains.Add(new AgentVolumeGainDisplayItem((AgentVolumeGain)volumeGain));
        }

        // Backing fields are set directly so the Changed hooks, which would save settings and
        // restart the pipeline, do not fire during construction. Single throws if the saved value
        // matches no item, since each enum value has exactly one item.
        _selectedVad = AvailableVads.Single(x => x.VAD == commonSettings.AgentVad);
        _selectedVolumeGain = AvailableVolumeGains.Single(x => x.VolumeGain == commonSettings.AgentVolumeGain);

        _isALCEnabled = commonSettings.AgentALC;

        // Registration comes last so no handler runs before the lists and selections exist;
        // RegisterAll subscribes to every IRecipient interface this class implements.
        Messenger.RegisterAll(this);
    }

    public void Receive(LatencyCalculationMessage message)
    {
        _uiDispatcher.BeginInvoke(() =>
        {
            AverageLatencyDisplayText = $"{message.AverageLatency} ms";
        });
    }

    public void Receive(AudioSessionChangedMessage message)
    {
        _uiDispatcher.BeginInvoke(() =>
        {
            // Only the Active state counts as on a call; any other state clears the flag.
            IsOnCall = message.State == AudioSessionState.AudioSessionStateActive;
            IsOnCallProcessName = message.SessionEventsHandler.ProcessName;
            // Reads IsOnCall and IsOnCallProcessName just assigned above, so these three lines
            // must stay in this order.
            IsOnCallLabel = IsOnCall ? $"On Call: {IsOnCallProcessName}" : "Not on a call";
        });
    }

    public void Receive(BatteryStatusMessage message)
    {
        _uiDispatcher.BeginInvoke(() =>
        {
            IsMachinePluggedIn = message.IsPluggedIn;

            // Sent for every unplugged status received, not only when the state changes from
            // plugged in.
            if (!IsMachinePluggedIn)
            {
                Messenger.Send(new NotificationMessage("You are running on battery power"));
            }
        });
    }

    public void Receive(VolumeNotificationMessage message)
    {
        _uiDispatcher.BeginInvoke(() =>
        {
            // Only the selected input device updates the mute flag, but every volume message still
            // refreshes the taskbar indicator.
            if (message.DeviceType == VolumeNotificationDeviceType.SelectedInputDevice)
            {
                IsSelectedInputDeviceMuted = message.IsMuted;
            }

            UpdateAppIcon();
        });
    }

    public void Receive(InputDeviceChangedMessage message)
    {
        // A null device counts as unsupported, which raises the microphone warning in
        // UpdateAppIcon.
        var device = message.SelectedInputDevice;

        _uiDispatcher.BeginInvoke(() =>
        {
            IsInputMicrophoneSupported = device != null && device.IsSupported;

            UpdateAppIcon();
        });
    }

    public void Receive(PerformanceCounterMessage message)
    {
        _uiDispatcher.BeginInvoke(() =>
        {
            ProcessCpuUsage = message.CpuProcessUsage;
            FrameDropCount = message.PerformanceInfo.TotalFrameDrops;
        });
    }

    public void Receive(ElrinexSpeakerDefaultChangedMessage message)
    {
        // No dispatcher here, so the change notification and hook run on whichever thread sent the
        // message.
        IsElrinexSpeakerDefault = message.IsElrinexSpeakerDefault;
    }

    public void Receive(ElrinexMicrophoneDefaultChangedMessage message)
    {
        IsElrinexMicrophoneDefault = message.IsElrinexMicrophoneDefault;
    }

    public void Receive(SynthesisToggleChangedMessage message)
    {
        IsSynthesisEnabled = message.IsSynthesisEnabled;
        UpdateAppIcon();
    }

    /// <summary>
    /// Each dictionary entry is true when its warning applies. With none true it sends status None
    /// and an empty tooltip. Otherwise it sends Red with the true descriptions in brackets, e.g.
    /// synthesis off and an unsupported mic give "[&lt;synthesis desc&gt; | &lt;mic desc&gt;]",
    /// while only one gives "[&lt;desc&gt;]".
    /// </summary>
    private void UpdateAppIcon()
    {
        Dictionary<AppSupportWarnings, bool> appSupportConditions = new()
        {
            { AppSupportWarnings.SynthesisOff, !IsSynthesisEnabled },
            { AppSupportWarnings.InputMicNotSupported, !IsInputMicrophoneSupported },
        };

        var status = TaskbarIndicatorStatus.None;
        if (!appSupportConditions.Any(kvp => kvp.Value))
        {
            Messenger.Send(new UpdateTaskbarIndicatorMessage(status, string.Empty));
        }
        else
        {
            status = TaskbarIndicatorStatus.Red;
            StringBuilder tooltipMessageSb = new(256);
            tooltipMessageSb.Append('[');
            var kvpTrueCount = appSupportConditions.Count(kvp => kvp.Value);
            foreach (var kvp in appSupportConditions)
            {
                if (kvp.Value)
                {
                    // Parsing the key's name back yields the same enum value, whose description
                    // text is appended.
                    var condition = (AppSupportWarnings)Enum.Parse(typeof(AppSupportWarnings), kvp.Key.ToString());
                    tooltipMessageSb.Append($"{condition.GetDescription()}");

                    // append a separator if there are more conditions to be added
                    if (--kvpTrueCount > 0)
                    {
                        tooltipMessageSb.Append(" | ");
                    }
                }
            }

            tooltipMessageSb.Append(']');

            Messenger.Send(new UpdateTaskbarIndicatorMessage(status, tooltipMessageSb.ToString()));
        }
    }

    /// <summary>
    /// Runs only when the value actually changes; a false value does nothing.
    /// </summary>
    partial void OnIsElrinexSpeakerDefaultChanged(bool value)
    {
        if (value)
        {
            _logger.Warning("Elrinex Speaker is the default render device");

            _telemetryService.LogEvent(new ElrinexSpeakerIsDefaultRenderDeviceEvent());
        }
    }

    partial void OnIsElrinexMicrophoneDefaultChanged(bool value)
    {
        if (value)
        {
            _logger.Warning("Elrinex Microphone is the default capture device");
            _telemetryService.LogEvent(new ElrinexMicrophoneIsDefaultCaptureDeviceEvent());
        }
        // Refreshes the indicator on every change of the microphone flag, whether it became true
        // or false.
        UpdateAppIcon();
    }

    partial void OnIsLatencyMonitoringEnabledChanged(bool value)
    {
        if (!value)
        {
            // Clears the stale average so the page does not keep showing a latency that is no
            // longer being updated.
            _uiDispatcher.BeginInvoke(() => { AverageLatencyDisplayText = string.Empty; });
        }

        // Reads the property when the posted work runs, not the value passed in, so a later toggle
        // that runs first is still applied last.
        _threadDispatcher.Post(() => { _audioPipelineService.IsLatencyMonitoringEnabled = IsLatencyMonitoringEnabled; });
    }

    /// <summary>
    /// Saves the choice, logs telemetry, then posts a restart so the pipeline picks up the new VAD.
    /// The notification is sent only if the pipeline is running after the restart. The catch covers
    /// only the synchronous steps, not failures inside the posted restart.
    /// </summary>
    partial void OnSelectedVadChanged(AgentVadDisplayItem value)
    {
        _logger.Information($"OnSelectedVadChanged: {value.DisplayName}");

        try
        {
            var vad = value.VAD;

            _commonSettings.AgentVad = vad;
            _telemetryService.LogEvent(new VadSelectedEvent(vad.ToString()));

            _threadDispatcher.Post(() =>
            {
                _audioPipelineService.Restart();
                if (_audioPipelineService.IsAudioPipelineRunning)
                {
                    Messenger.Send(new NotificationMessage("Audio pipeline restarted"));
                }
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex.Message);
        }
    }

    partial void OnSelectedVolumeGainChanged(AgentVolumeGainDisplayItem value)
    {
        _logger.Information($"OnSelectedVolumeGainChanged: {value.DisplayName}");

        try
        {
            var volumeGain = value.VolumeGain;

            // Same save, log and restart sequence as the VAD handler, applied to the volume gain
            // setting.
            _commonSettings.AgentVolumeGain = volumeGain;
            _telemetryService.LogEvent(new VolGainSelectedEvent(volumeGain.ToString()));

            _threadDispatcher.Post(() =>
            {
                _audioPipelineService.Restart();
                if (_audioPipelineService.IsAudioPipelineRunning)
                {
                    Messenger.Send(new NotificationMessage("Audio pipeline restarted"));
                }
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex.Message);
        }
    }

    partial void OnIsALCEnabledChanged(bool value)
    {
        _logger.Information($"OnIsALCEnabledChanged: {value}");

        try
        {
            // Same save, log and restart sequence, applied to the ALC flag; each toggle causes a
            // full pipeline restart.
            _commonSettings.AgentALC = value;
            _telemetryService.LogEvent(new ALCChangedEvent(value));

            _threadDispatcher.Post(() =>
            {
                _audioPipelineService.Restart();
                if (_audioPipelineService.IsAudioPipelineRunning)
                {
                    Messenger.Send(new NotificationMessage("Audio pipeline restarted"));
                }
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex.Message);
        }
    }
}
