/*
 * Keeps the lists of capture and render devices current, picks one of each from saved preferences
 * and system defaults, and reports changes through the messenger. Device-state and default-device
 * notifications go through a 750 ms debouncer whose action posts both list refreshes to the
 * dispatcher thread. Each refresh runs a selection step that may write preferences back to
 * settings and, for input, swaps the level meter. A 400 ms timer samples the selected input's peak
 * level, tallies it into buckets for periodic telemetry and, unless minimized, broadcasts it.
 * Volume wrappers force the Elrinex microphone and speaker back to full volume and unmuted on
 * every change, while the selected input's changes are only relayed.
 */
using CommunityToolkit.Mvvm.Messaging;
using CoreAudioLib;
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Serilog;

namespace Elrinex.Desktop.Common.Services.Impl;

public class AudioDeviceService : IAudioDeviceService
{
    private readonly IAudioDiscoveryService _audioDiscoveryService;
    private readonly IThreadDispatcher _threadDispatcher;
    private readonly ILogger _logger;
    private readonly ITelemetryService _telemetryService;
    /// <summary>
    /// Each wrapper holds one endpoint's volume subscription: the Elrinex microphone, the Elrinex
    /// speaker, and whichever capture device is currently selected. The last one is reconfigured
    /// each time SelectedInputDevice is set.
    /// </summary>
    private readonly AudioDeviceVolumeWrapper _volumeWrapperElrinexMic;
    private readonly AudioDeviceVolumeWrapper _volumeWrapperElrinexSpeaker;
    private readonly AudioDeviceVolumeWrapper _volumeWrapperSelectedInputDevice;
    private readonly IAppTimingService _appTimingService;
    private readonly ICommonSettings _commonSettings;
    private readonly IMessenger _messenger;
    /// <summary>
    /// Volume-notification logging for the Elrinex devices happens at most once per this interval.
    /// The two timestamps are static, so every instance shares them, while the call counters are
    /// per instance. Starting at DateTime.MinValue makes the first notification always log.
    /// </summary>
    private static readonly TimeSpan LogThrottleTime = TimeSpan.FromMinutes(1);
    private static DateTime _lastSpeakerLogTime = DateTime.MinValue;
    private static DateTime _lastMicLogTime = DateTime.MinValue;
    private int _totalElrinexMicVolumeNotificationCalls;
    private int _totalElrinexSpeakerVolumeNotificationCalls;
    private AudioDeviceInfo _selectedInputDevice;
    private AudioDeviceInfo _selectedOutputDevice;
    private IMMNotificationClientWrapper _notificationClientWrapper;
    private bool _isElrinexMinimized;
    private List<AudioDeviceInfo> _inputDevices = new();
    private List<AudioDeviceInfo> _outputDevices = new();
    /// <summary>
    /// The selected input's MMDevice and its meter are owned here as a pair:
    /// RefreshDeviceVolumeTimer disposes and replaces both, and Dispose releases them.
    /// </summary>
    private MMDevice _selectedInputMMDevice;
    private AudioMeterInformation _selectedDeviceAudioMeterInfo;
    private DispatchTimer _peakInputLevelTimer;
    private Debouncer _devicesChangedDebouncer;
    /// <summary>
    /// Bucket counters for peak samples. They are all reset together once _currentSamplesCnt
    /// reaches _totalSamplesForLogging.
    /// </summary>
    int _zeroSamples;
    int _lowVolSamples;
    int _highVolSamples;
    int _lowVol20Samples;
    int _highVol80Samples;
    int _currentSamplesCnt;
    /// <summary>
    /// With the 400 ms timer interval, 2250 samples cover about 15 minutes, which is the span the
    /// periodic log message describes.
    /// </summary>
    private int _totalSamplesForLogging = 2250; // 60*15/0.4

    /// <summary>
    /// Only stores dependencies and wires events; no device is queried here. The lists stay empty
    /// and nothing is selected until Initialize or a refresh runs.
    /// </summary>
    public AudioDeviceService(
        IThreadDispatcher threadDispatcher,
        ILogger logger,
        ICommonSettings commonSettings,
        IMessenger messenger,
        IAudioDiscoveryService audioDiscoveryService,
        ITelemetryService telemetryService,
        IAppTimingService appTimingService,
        IMMNotificationClientWrapper notificationClientWrapper)
    {
        _threadDispatcher = threadDispatcher;
        _logger = logger;
        _audioDiscoveryService = audioDiscoveryService;
        _telemetryService = telemetryService;
        _commonSettings = commonSettings;
        _messenger = messenger;
        _notificationClientWrapper = notificationClientWrapper;

        _volumeWrapperElrinexMic = new();
        _volumeWrapperElrinexSpeaker = new();
        _volumeWrapperSelectedInputDevice = new();
        // 400 ms between peak samples; the 2250-sample telemetry window is based on this interval.
        _peakInputLevelTimer = new DispatchTimer(TimeSpan.FromMilliseconds(400), PeakInputLevelTimerCallback);
        _appTimingService = appTimingService;

        // Both device events only call Invoke on the debouncer created below; the actual list
        // rebuilding happens in its action.
        _notificationClientWrapper.DefaultDeviceChanged += OnDefaultDeviceChanged;
        _notificationClientWrapper.DeviceStateChanged += OnDeviceStateChanged;

        _devicesChangedDebouncer = new Debouncer(TimeSpan.FromMilliseconds(750), () =>
        {
            // Both refreshes call VerifyThread, so the debounced action posts them to the
            // dispatcher thread instead of running them where the debouncer fires.
            _threadDispatcher.Post(() =>
            {
                // Each refresh has its own try block, so a failure in the input list still lets
                // the output list refresh. Failures are logged and sent as telemetry but not
                // rethrown.
                try
                {
                    RefreshInputDevices();
                }
                catch (Exception ex)
                {
                    _logger.Error(
                        $"AudioDeviceService.RefreshInputDevices() from Devices Changed Debouncer failed: {ex.Message}");
                    _telemetryService.LogExceptionEvent(new AudioDeviceServiceInitializeFailedEvent(),
                        ex, false, "");
                }

                try
                {
                    RefreshOutputDevices();
                }
                catch (Exception ex)
                {
                    _logger.Error(
                        $"AudioDeviceService.RefreshOutputDevices() from Devices Changed Debouncer failed: {ex.Message}");
                    _telemetryService.LogExceptionEvent(new AudioDeviceServiceInitializeFailedEvent(),
                        ex, false, "");
                }
            });
        });
    }

    public bool IsElrinexMinimized { get => _isElrinexMinimized; set => _isElrinexMinimized = value; }

    private void OnDeviceStateChanged(object sender, DeviceStateChangedEventArgs e)
    {
        _devicesChangedDebouncer.Invoke();
    }

    private void OnDefaultDeviceChanged(object sender, DefaultDeviceChangedEventArgs e)
    {
        // A null argument and default changes for other roles are ignored. Only the Multimedia
        // default triggers a refresh, matching the role RefreshInputDevices uses.
        if (e != null && e.Role == CoreAudioLib.Enums.Role.Multimedia)
        {
            _devicesChangedDebouncer.Invoke();
        }
    }

    /// <summary>
    /// Re-subscribes the Elrinex speaker wrapper to whatever output device discovery reports now.
    /// Errors are only logged, with no telemetry or rethrow, and the calling thread is not checked.
    /// </summary>
    public void ConfigureElrinexSpeakerForVolNotification()
    {
        try
        {
            _volumeWrapperElrinexSpeaker.Configure(_audioDiscoveryService.GetElrinexOutputMMDevice(),
                OnElrinexSpeakerVolumeNotification, _logger);
        }
        catch (Exception ex)
        {
            _logger.
                Error($"AudioDeviceService.ConfigureElrinexSpeakerForVolNotification() failed: {ex.Message}");
        }
    }

    public void StartInputLevelTimer()
    {
        // Pausing and resuming sampling leaves the meter and bucket counters as they are, so
        // tallies continue after a restart.
        _peakInputLevelTimer?.Start();
    }

    public void StopInputLevelTimer()
    {
        _peakInputLevelTimer?.Stop();
    }

    public void Initialize()
    {
        try
        {
            _threadDispatcher.VerifyThread();

            _logger.Information("AudioDeviceService.Initialize() Starting..");

            // The Elrinex devices are enabled and the microphone plugged before any device list is
            // built. The enable call is repeated after plugging.
            _audioDiscoveryService.EnableElrinexDevices();

            _audioDiscoveryService.PlugElrinexMicrophone(true);

            _audioDiscoveryService.EnableElrinexDevices();

            _appTimingService.LogMarker("AudioDeviceService.Initialize() Post-EnableElrinexDevices()");

            // Refreshing the input list runs SelectInputDevice, which sets SelectedInputDevice.
            // The selected-device wrapper configured below reads that property, so the refresh
            // must come first.
            RefreshInputDevices();

            RefreshOutputDevices();

            _appTimingService.LogMarker("AudioDeviceService.Initialize() Post-RefreshDevices()");

            _volumeWrapperElrinexMic.Configure(_audioDiscoveryService.GetElrinexInputMMDevice(),
                OnElrinexMicVolumeNotification, _logger);

            _appTimingService.LogMarker("AudioDeviceService.Initialize() Post-ConfigureElrinexMic()");

            _volumeWrapperElrinexSpeaker.Configure(_audioDiscoveryService.GetElrinexOutputMMDevice(),
                OnElrinexSpeakerVolumeNotification, _logger);

            _appTimingService.LogMarker($"AudioDeviceService.Initialize() Post-ConfigureElrinexSpeaker()");

            _volumeWrapperSelectedInputDevice.Configure(
                _audioDiscoveryService.GetMMDeviceByDeviceId(CoreAudioLib.Enums.DataFlow.Capture,
                    SelectedInputDevice?.DeviceId), OnSelectedInputDeviceVolumeNotification, _logger);

            _appTimingService.LogMarker("AudioDeviceService.Initialize() Post-ConfigureInputDevice()");

            // Starting the timer and then invoking its callback directly posts a first peak sample
            // without waiting the full 400 ms.
            _peakInputLevelTimer.Start();
            PeakInputLevelTimerCallback(this, EventArgs.Empty);

            _appTimingService.LogMarker("AudioDeviceService.Initialize() Post-TimerComplete()");
        }
        catch (Exception e)
        {
            _logger.Error($"AudioDeviceService.Initialize() Failed -> {e.Message}");
            _telemetryService.LogExceptionEvent(new AudioDeviceServiceInitializeFailedEvent(),
                e, false, "");
            // Every other failure is swallowed after logging, which can leave the service partly
            // initialized. Only a missing-driver failure reaches the caller.
            if (e is ElrinexDriverNotLoadedException)
            {
                throw;
            }
        }
    }

    public AudioDeviceInfo SelectedInputDevice
    {
        get => _selectedInputDevice;
        // The wrapper is pointed at the new device before the field changes, and the meter swap is
        // posted rather than done inline. When the value is null, the posted swap leaves the meter
        // empty, so peak sampling stops producing values.
        set
        {
            _threadDispatcher.VerifyThread();

            _volumeWrapperSelectedInputDevice.Configure(
                _audioDiscoveryService.GetMMDeviceByDeviceId(CoreAudioLib.Enums.DataFlow.Capture,
                    value?.DeviceId),
                OnSelectedInputDeviceVolumeNotification, _logger);

            _selectedInputDevice = value;

            RefreshDeviceVolumeTimer();
        }
    }

    public AudioDeviceInfo SelectedOutputDevice
    {
        get => _selectedOutputDevice;
        set
        {
            // Unlike the input setter, this only stores the value; nothing subscribes to the
            // output device's volume or meter.
            _threadDispatcher.VerifyThread();

            _selectedOutputDevice = value;
        }
    }

    /// <summary>
    /// A device chosen in the UI is stored as the primary preference when it is not the system
    /// default, and as the secondary one when it is. The primary slot therefore keeps an explicit
    /// non-default choice. Null or unsupported devices are still selected but never saved.
    /// </summary>
    public void SetInputDeviceFromViewModel(AudioDeviceInfo device, bool saveDevice)
    {
        _threadDispatcher.VerifyThread();

        SelectedInputDevice = device;

        if (saveDevice && device != null && device.IsSupported)
        {
            SaveInputDevicePreference(device, !device.IsDefault);
        }
    }

    /// <summary>
    /// Same rule as input: a supported non-default device goes to OutputDevicePrimary, and the
    /// default goes to OutputDeviceSecondary.
    /// </summary>
    public void SetOutputDeviceFromViewModel(AudioDeviceInfo device, bool saveDevice)
    {
        _threadDispatcher.VerifyThread();

        SelectedOutputDevice = device;

        if (saveDevice && device != null && device.IsSupported)
        {
            SaveOutputDevicePreference(device, !device.IsDefault);
        }
    }

    public void EnsureElrinexOutputDeviceUnMuted()
    {
        _threadDispatcher.VerifyThread();

        _volumeWrapperElrinexSpeaker.IsMuted = false;
    }

    public void EnsureElrinexInputDeviceUnMuted()
    {
        _threadDispatcher.VerifyThread();

        _volumeWrapperElrinexMic.IsMuted = false;
    }

    public bool IsElrinexMicrophoneMuted()
    {
        _threadDispatcher.VerifyThread();

        return _volumeWrapperElrinexMic.IsMuted;
    }

    public bool IsElrinexSpeakerMuted()
    {
        _threadDispatcher.VerifyThread();

        return _volumeWrapperElrinexSpeaker.IsMuted;
    }

    public bool IsSelectedInputDeviceMuted()
    {
        _threadDispatcher.VerifyThread();

        return _volumeWrapperSelectedInputDevice.IsMuted;
    }

    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// Besides its own meter, wrappers, timer and debouncer, this disposes the injected
    /// notification client and discovery service. Those must not be shared with anything that
    /// outlives this service. The notification client is released first, ahead of the objects its
    /// event handlers reach.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _notificationClientWrapper.Dispose();

            _selectedInputMMDevice?.Dispose();
            _selectedDeviceAudioMeterInfo?.Dispose();

            _audioDiscoveryService.Dispose();
            _volumeWrapperElrinexMic.Dispose();
            _volumeWrapperElrinexSpeaker.Dispose();
            _volumeWrapperSelectedInputDevice.Dispose();
            _peakInputLevelTimer.Dispose();
            _devicesChangedDebouncer.Dispose();
        }
    }

    /// <summary>
    /// Buckets are tested in order, so each sample lands in at most one: 0 is zero, 1–9 low, 10–19
    /// lowVol20, above 90 high, and 81–90 highVol80. Values from 20 to 80 land in no bucket but
    /// still count toward the window. For example, 95 increments only _highVolSamples, because the
    /// &gt; 90 test comes before &gt; 80.
    /// </summary>
    private void CalculateLowHighAudioLevels(int peakValue)
    {
        if (peakValue == 0)
        {
            _zeroSamples++;
        }
        else if (peakValue < 10)
        {
            _lowVolSamples++;
        }
        else if (peakValue < 20)
        {
            _lowVol20Samples++;
        }
        else if (peakValue > 90)
        {
            _highVolSamples++;
        }
        else if (peakValue > 80)
        {
            _highVol80Samples++;
        }
        // On the 2250th sample the five counts go to telemetry and the log. All counters,
        // including the sample count, then restart from zero, so each report covers a fresh
        // window.
        if (++_currentSamplesCnt == _totalSamplesForLogging)
        {
            _telemetryService.LogEvent(new UserVolumeDataEvent(_zeroSamples, _lowVolSamples, _lowVol20Samples,
                _highVol80Samples, _highVolSamples));
            _logger.Information(
                $"volume samples in last ~15 mins : zero - {_zeroSamples}, lower than 10 - {_lowVolSamples}, between 10 and 20 - {_lowVol20Samples}, high samples between 80 and 90 - {_highVol80Samples}, higher sample than 90 - {_highVolSamples}");
            _lowVolSamples = _highVolSamples = _zeroSamples = _highVol80Samples = _lowVol20Samples = _currentSamplesCnt = 0;
        }
    }

    // https://learn.microsoft.com/en-us/dotnet/api/system.threading.timer.dispose
    // must use code that is triggered by the dispatcher since this is the only 
    // way to make sure there are no race conditions when disposing this timer
    private void PeakInputLevelTimerCallback(object state, EventArgs e)
    {
        // All of the work, including reading the meter, runs on the dispatcher thread, where
        // RefreshDeviceVolumeTimer also replaces the meter. A tick and a meter swap therefore
        // cannot interleave.
        _threadDispatcher.Post(() =>
        {
            try
            {
                // With no selected input, or a device that could not be resolved, the meter is
                // null and the tick does nothing. It does not even count a sample.
                if (_selectedDeviceAudioMeterInfo != null)
                {
                    // Scales the peak to 0–100 and rounds to the nearest integer; for example,
                    // 0.456 becomes 46.
                    var peakValue =
                        Convert.ToInt32(_selectedDeviceAudioMeterInfo
                            .GetPeakValue() * 100); // peak value is a number between 0 and 1
                    CalculateLowHighAudioLevels(peakValue);

                    //Note: minimized state is responsible for the closed state as well
                    if (!_isElrinexMinimized)
                    {
                        _messenger.Send(new InputPeakLevelChangedMessage(peakValue));
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged per tick, and the timer is left running.
                _logger.Error(ex, $"PeakInputLevelTimerCallback() error: {ex.Message}");
            }
        });
    }

    public void RefreshInputDevices()
    {
        _threadDispatcher.VerifyThread();
        _logger.Debug("AudioDeviceService.RefreshInputDevices");

        var inputDevices = _audioDiscoveryService.GetAudioDevices(CoreAudioLib.Enums.DataFlow.Capture, true).ToList();
        var defaultDevice = _audioDiscoveryService.GetDefaultInputDevice(CoreAudioLib.Enums.Role.Multimedia);
        // The Multimedia default is put at index 0 unless its name contains "Elrinex" in any
        // letter case. A default with that name is therefore not promoted to the top.
        if (defaultDevice != null && !defaultDevice.Name.Contains("Elrinex", StringComparison.OrdinalIgnoreCase))
        {
            inputDevices.Insert(0, defaultDevice);
        }

        // Selection runs on the new list before it replaces _inputDevices. The message carries
        // both, so listeners receive the list and the choice together.
        SelectInputDevice(inputDevices);

        _inputDevices = inputDevices;

        _messenger.Send(new InputAudioDevicesChangedMessage(_inputDevices, _selectedInputDevice));
    }

    public void RefreshOutputDevices()
    {
        _logger.Debug("AudioDeviceService.RefreshOutputDevices");
        _threadDispatcher.VerifyThread();

        var outputDevices = _audioDiscoveryService.GetAudioDevices(CoreAudioLib.Enums.DataFlow.Render, true).ToList();
        var defaultDevice = _audioDiscoveryService.GetDefaultOutputDevice();
        // Same promotion rule as for input, using the output default with no role argument.
        if (defaultDevice != null && !defaultDevice.Name.Contains("Elrinex", StringComparison.OrdinalIgnoreCase))
        {
            outputDevices.Insert(0, defaultDevice);
        }
        SelectOutputDevice(outputDevices);

        _outputDevices = outputDevices;

        _messenger.Send(new OutputAudioDevicesChangedMessage(_outputDevices, _selectedOutputDevice));
    }

    /// <summary>
    /// Picks an input in this order: a supported USB device matching the primary preference, then
    /// one matching the secondary, then the first supported USB device. Next come supported devices
    /// matching the primary, the secondary, then the Windows Multimedia default, then the first
    /// supported device. After that, the Communications default, which need not be listed or
    /// supported, and last the first listed device of any kind. Ids compare case-insensitively. For
    /// example, with the primary unplugged, the secondary a built-in mic and a supported USB
    /// headset present, the headset wins.
    /// </summary>
    private void SelectInputDevice(List<AudioDeviceInfo> devices)
    {
        try
        {
            _threadDispatcher.VerifyThread();

            AudioDeviceInfo pref0 = _commonSettings.InputDevicePrimary;
            AudioDeviceInfo pref1 = _commonSettings.InputDeviceSecondary;
            AudioDeviceInfo? info = null;
            AudioDeviceInfo defaultDevice = _audioDiscoveryService.GetDefaultInputDevice(CoreAudioLib.Enums.Role.Multimedia);

            // Priority #1: Supported USB devices from saved preferences
            List<AudioDeviceInfo>? supportedUsbAudioDevices = devices
                .Where(d => d.IsSupported)
                .ToList();

            IEnumerable<MMDevice>? usbDevices = _audioDiscoveryService.GetUsbInputDevices();
            // ToList runs the id comparison now, before the loop below disposes the MMDevice
            // objects it reads.
            List<AudioDeviceInfo>? validUsbDevices = supportedUsbAudioDevices
                .Where(d => usbDevices.Any(u => string.Equals(u.DeviceId, d.DeviceId, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            foreach (var usbDevice in usbDevices)
            {
                usbDevice.Dispose();
            }

            info = validUsbDevices.FirstOrDefault(x =>
                string.Equals(x.DeviceId, pref0?.DeviceId, StringComparison.OrdinalIgnoreCase));

            if (info == null)
            {
                info = validUsbDevices.FirstOrDefault(x =>
                    string.Equals(x.DeviceId, pref1?.DeviceId, StringComparison.OrdinalIgnoreCase));
            }

            if (info == null)
            {
                info = validUsbDevices.FirstOrDefault();
            }

            if (info == null)
            {
                _logger.Information("No supported USB device found, checking for other supported non-USB devices...");
            }

            if (info == null)
            {
                List<AudioDeviceInfo>? supportedInternalAudioDevices = devices
                    .Where(d => d.IsSupported)
                    .ToList();

                info = supportedInternalAudioDevices.FirstOrDefault(x =>
                    string.Equals(x.DeviceId, pref0?.DeviceId, StringComparison.OrdinalIgnoreCase));
            }

            if (info == null)
            {
                List<AudioDeviceInfo>? supportedInternalAudioDevices = devices
                    .Where(d => d.IsSupported)
                    .ToList();

                info = supportedInternalAudioDevices.FirstOrDefault(x =>
                    string.Equals(x.DeviceId, pref1?.DeviceId, StringComparison.OrdinalIgnoreCase));
            }

            // Priority #2: Default multimedia device from Windows 
            if (info == null)
            {
                List<AudioDeviceInfo>? supportedInternalAudioDevices = devices
                    .Where(d => d.IsSupported)
                    .ToList();

                info = supportedInternalAudioDevices.FirstOrDefault(x =>
                    string.Equals(x.DeviceId, defaultDevice?.DeviceId, StringComparison.OrdinalIgnoreCase));
            }

            // Priority #6: Any supported device
            if (info == null)
            {
                List<AudioDeviceInfo>? supportedInternalAudioDevices = devices
                    .Where(d => d.IsSupported)
                    .ToList();

                info = supportedInternalAudioDevices.FirstOrDefault();
            }

            if (info == null)
            {
                _logger.Information("No supported device found, checking other devices...");

                if (info == null)
                {
                    info = _audioDiscoveryService.GetDefaultInputDevice(CoreAudioLib.Enums.Role.Communications);
                }

                if (info == null)
                {
                    info = devices.FirstOrDefault();
                }
            }

            _logger.Information($"AudioDeviceService.SelectInputDevice RegisterDevice: {info?.DeviceId}");

            // An automatically chosen device that is the system default and supported is written
            // to the secondary slot, leaving the primary preference intact.
            if (info is not null && info.IsDefault && info.IsSupported)
            {
                SaveInputDevicePreference(info, false);
            }
            // A null result still goes through the setter, which clears the meter.
            SelectedInputDevice = info;
        }
        catch (Exception ex)
        {
            // On failure the previous selection stays. RefreshInputDevices still replaces the list
            // and sends it with that old selection.
            _logger.Error(ex, "AudioDeviceService.SelectInputDevice Select device failed");
        }
    }

    /// <summary>
    /// Output selection has no USB or supported filter. It tries the primary preference, then the
    /// secondary, then the Windows default, then the first device in the list, matching ids
    /// case-insensitively.
    /// </summary>
    private void SelectOutputDevice(List<AudioDeviceInfo> devices)
    {
        try
        {
            _threadDispatcher.VerifyThread();

            AudioDeviceInfo pref0 = _commonSettings.OutputDevicePrimary;
            AudioDeviceInfo pref1 = _commonSettings.OutputDeviceSecondary;
            AudioDeviceInfo? info = null;
            AudioDeviceInfo defaultDevice = _audioDiscoveryService.GetDefaultOutputDevice();

            if (info == null)
            {
                info = devices.FirstOrDefault(x => string.Equals(x.DeviceId, pref0?.DeviceId, StringComparison.OrdinalIgnoreCase));
            }

            if (info == null)
            {
                info = devices.FirstOrDefault(x => string.Equals(x.DeviceId, pref1?.DeviceId, StringComparison.OrdinalIgnoreCase));
            }

            if (info == null)
            {
                info = devices.FirstOrDefault(x => string.Equals(x.DeviceId, defaultDevice?.DeviceId, StringComparison.OrdinalIgnoreCase));
            }

            if (info == null)
            {
                info = devices.FirstOrDefault();
            }

            _logger.Information($"AudioDeviceService.SelectOutputDevice RegisterDevice: {info?.DeviceId}");

            if (info is not null && info.IsDefault && info.IsSupported)
            {
                SaveOutputDevicePreference(info, false);
            }
            SelectedOutputDevice = info;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "AudioDeviceService.SelectOutputDevice Select device failed");
        }
    }

    /// <summary>
    /// The posted work reads _selectedInputDevice when it runs, not when it was posted. Rapid
    /// selections therefore each rebuild the meter for the latest value.
    /// </summary>
    private void RefreshDeviceVolumeTimer()
    {
        _threadDispatcher.Post(() =>
        {
            try
            {
                // The timer is stopped while the meter is swapped, and the meter is disposed
                // before the device it was created from.
                _peakInputLevelTimer.Stop();

                _selectedDeviceAudioMeterInfo?.Dispose();
                _selectedDeviceAudioMeterInfo = null;

                _selectedInputMMDevice?.Dispose();
                _selectedInputMMDevice = null;

                if (_selectedInputDevice != null)
                {
                    _selectedInputMMDevice =
                        _audioDiscoveryService.GetMMDeviceByDeviceId(CoreAudioLib.Enums.DataFlow.Capture,
                            _selectedInputDevice?.DeviceId);
                    if (_selectedInputMMDevice != null)
                    {
                        _selectedDeviceAudioMeterInfo = AudioMeterInformation.FromDevice(_selectedInputMMDevice);
                    }
                }

                // The timer restarts even when no meter could be built; ticks then do nothing
                // until a device resolves.
                _peakInputLevelTimer.Start();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"RefreshDeviceVolumeTimer() error: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Any volume or mute change on the Elrinex microphone is answered by setting it back to full
    /// volume and unmuted, then reporting the resulting values.
    /// </summary>
    private void OnElrinexMicVolumeNotification(object sender, AudioEndpointVolumeEventArgs e)
    {
        _threadDispatcher.Post(() =>
        {
            try
            {
                _totalElrinexMicVolumeNotificationCalls++;
                // Logs at most once per LogThrottleTime, with the number of notifications since
                // the last log. The counter resets only when a log is written.
                if (DateTime.UtcNow - _lastMicLogTime > LogThrottleTime)
                {
                    _logger.Information(
                        $"OnElrinexMicVolumeNotification() Elrinex Mic Volume: {_volumeWrapperElrinexMic.Volume}, " +
                        $"IsMuted: {_volumeWrapperElrinexMic.IsMuted}, Notifications received since {_lastMicLogTime.ToUniversalTime().ToString()} : {_totalElrinexMicVolumeNotificationCalls}");
                    _logger.Information($"OnElrinexMicVolumeNotification() Un-Muting Elrinex Microphone");
                    _totalElrinexMicVolumeNotificationCalls = 0;
                    _lastMicLogTime = DateTime.UtcNow;
                }

                _volumeWrapperElrinexMic.Volume = 1.0f;
                _volumeWrapperElrinexMic.IsMuted = false;

                _messenger.Send(new VolumeNotificationMessage(VolumeNotificationDeviceType.ElrinexMic,
                    _volumeWrapperElrinexMic.Volume,
                    _volumeWrapperElrinexMic.IsMuted));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"OnElrinexMicVolumeNotification() error: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Mirrors the microphone handler for the Elrinex speaker, with its own counter and timestamp.
    /// </summary>
    private void OnElrinexSpeakerVolumeNotification(object sender, AudioEndpointVolumeEventArgs e)
    {
        _threadDispatcher.Post(() =>
        {
            try
            {
                _totalElrinexSpeakerVolumeNotificationCalls++;
                if (DateTime.UtcNow - _lastSpeakerLogTime > LogThrottleTime)
                {
                    _logger.Information(
                        $"OnElrinexSpeakerVolumeNotification() Elrinex Speaker Volume: {_volumeWrapperElrinexSpeaker.Volume}, " +
                        $"IsMuted: {_volumeWrapperElrinexSpeaker.IsMuted}, Notifications received since {_lastSpeakerLogTime.ToUniversalTime().ToString()} : {_totalElrinexSpeakerVolumeNotificationCalls}");
                    _logger.Information($"OnElrinexSpeakerVolumeNotification() Un-Muting Elrinex Speaker");
                    _totalElrinexSpeakerVolumeNotificationCalls = 0;
                    _lastSpeakerLogTime = DateTime.UtcNow;
                }

                _volumeWrapperElrinexSpeaker.Volume = 1.0f;
                _volumeWrapperElrinexSpeaker.IsMuted = false;
                _messenger.Send(new VolumeNotificationMessage(VolumeNotificationDeviceType.ElrinexSpeaker,
                    _volumeWrapperElrinexSpeaker.Volume,
                    _volumeWrapperElrinexSpeaker.IsMuted));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"OnElrinexSpeakerVolumeNotification() error: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Only reports the selected device's volume and mute state. It logs on every notification and
    /// never changes the device.
    /// </summary>
    private void OnSelectedInputDeviceVolumeNotification(object sender, AudioEndpointVolumeEventArgs e)
    {
        _threadDispatcher.Post(() =>
        {
            try
            {
                _logger.Information(
                    $"OnSelectedInputDeviceVolumeNotification() Selected Input Mic Volume: {_volumeWrapperSelectedInputDevice.Volume} IsMuted: {_volumeWrapperSelectedInputDevice.IsMuted}");
                _messenger.Send(new VolumeNotificationMessage(VolumeNotificationDeviceType.SelectedInputDevice,
                    _volumeWrapperSelectedInputDevice.Volume,
                    _volumeWrapperSelectedInputDevice.IsMuted));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"OnSelectedInputDeviceVolumeNotification() error: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// isPrimary picks the slot. UI selections pass true for non-default devices and false for the
    /// default, and automatic selection always passes false.
    /// </summary>
    private void SaveInputDevicePreference(AudioDeviceInfo device, bool isPrimary)
    {
        if (isPrimary)
        {
            _commonSettings.InputDevicePrimary = device;
        }
        else
        {
            _commonSettings.InputDeviceSecondary = device;
        }
    }

    private void SaveOutputDevicePreference(AudioDeviceInfo device, bool isPrimary)
    {
        if (isPrimary)
        {
            _commonSettings.OutputDevicePrimary = device;
        }
        else
        {
            _commonSettings.OutputDeviceSecondary = device;
        }
    }
}
