/*
 * Keeps the Elrinex virtual microphone as the system default while a user is active and auto
 * configuration is on, and does the same for the speaker when incoming synthesis is enabled.
 * Login, deactivation and app-config messages arrive through the messenger and update three flags.
 * Default-device change events from the notification wrapper are filtered and, like the messages,
 * trigger a debounced pass. Each pass checks the flags on the dispatcher thread, then posts the
 * mic and speaker handlers. The handlers ask the discovery service which default roles Elrinex
 * lacks and set it again unless this class did so within the last five seconds. Outcomes go to the
 * log and to telemetry.
 */
using System;
using Serilog;
using Elrinex.Desktop.Common.Helpers;
using CommunityToolkit.Mvvm.Messaging;
using CoreAudioLib;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Elrinex.Desktop.Common.Services;
using Elrinex.Desktop.App.Messages;

namespace Elrinex.Desktop.App.Services.Impl
{
    /// <summary>
    /// This manager is listening to the default device change event.
    /// When the user is activated and auto configuration is enabled, it sets the
    /// Elrinex driver devices as the default devices, if they are not already.
    /// </summary>
    public class DeviceAutoConfigurationManager : IAudioDeviceConfigurationManager, IDisposable,
        IRecipient<AgentLoginMessage>, IRecipient<AgentDeactivateMessage>, IRecipient<AppConfigChangedMessage>
    {
        private readonly ILogger _logger;
        private readonly IAudioDiscoveryService _audioDiscoveryService;
        private readonly IThreadDispatcher _threadDispatcher;
        private readonly IMMNotificationClientWrapper _notificationClientWrapper;
        private readonly ITelemetryService _telemetryService;
        /// <summary>
        /// False until an AppConfigChangedMessage turns it on. A login message does not set it, so
        /// no pass changes the defaults before a config message has arrived.
        /// </summary>
        private bool _isAutoConfigEnabled;
        private bool _isUserActivated;
        /// <summary>
        /// The four timestamps record when this class last made Elrinex the default, per device and
        /// per role: Communication for the communication role, MM for the other default role the
        /// discovery service reports. DateTime.MinValue means never, and it always passes the
        /// five-second check.
        /// </summary>
        private DateTime _lastTimeStampDefaultElrinexMicCommunication;
        private DateTime _lastTimeStampDefaultElrinexMicMM;
        private DateTime _lastTimeStampDefaultElrinexSpeakerCommunication;
        private DateTime _lastTimeStampDefaultElrinexSpeakerMM;
        private bool _isIncomingSynthesisAbilityEnabled;
        /// <summary>
        /// Null between a deactivation and the next login, and every caller uses ?., so triggers in
        /// that gap do nothing.
        /// </summary>
        private Debouncer _defaultDevicesChangedDebouncer;
        private bool _disposed;

        protected IMessenger Messenger { get; }

        public DeviceAutoConfigurationManager(ILogger logger, IAudioDiscoveryService audioDiscoveryService, IThreadDispatcher threadDispatcher,
            IMMNotificationClientWrapper notificationClientWrapper, IMessenger messenger, ITelemetryService telemetryService)
        {
            _logger = logger;
            _audioDiscoveryService = audioDiscoveryService;
            _threadDispatcher = threadDispatcher;
            _notificationClientWrapper = notificationClientWrapper;
            _telemetryService = telemetryService;
            Messenger = messenger;
            _lastTimeStampDefaultElrinexMicCommunication = DateTime.MinValue;
            _lastTimeStampDefaultElrinexMicMM = DateTime.MinValue;
            _lastTimeStampDefaultElrinexSpeakerCommunication = DateTime.MinValue;
            _lastTimeStampDefaultElrinexSpeakerMM = DateTime.MinValue;
            _notificationClientWrapper.DefaultDeviceChanged += OnDefaultDeviceChanged;
            // Routes all three message types to the Receive overloads. Dispose undoes this and the
            // event subscription above.
            Messenger.RegisterAll(this); // register messenger
            _logger.Information("DeviceAutoConfigurationManager initialized");
            InitializeDevicesChangedDebouncer();
        }

        /// <summary>
        /// Plugs the mic unconditionally and the speaker only when synthesis is enabled, marks the
        /// user active and runs one pass. A default that is already wrong at login is therefore
        /// corrected without waiting for a device event.
        /// </summary>
        public void Receive(AgentLoginMessage message)
        {
            _isIncomingSynthesisAbilityEnabled = message.Agent.AppConfig.IsIncomingSynthesisAbilityEnabled;

            // plug in devices.
            _threadDispatcher.Post(() =>
            {
                _audioDiscoveryService.PlugElrinexMicrophone(true);
                _audioDiscoveryService.PlugElrinexSpeaker(_isIncomingSynthesisAbilityEnabled);
                _audioDiscoveryService.EnableElrinexDevices();
            });

            _logger.Information("DeviceAutoConfigurationManager User Activated");
            _isUserActivated = true;

            // Deactivation drops the debouncer, so it is rebuilt here on the next login.
            if (_defaultDevicesChangedDebouncer == null)
            {
                InitializeDevicesChangedDebouncer();
            }

            _defaultDevicesChangedDebouncer?.Invoke();
        }

        public void Receive(AgentDeactivateMessage message)
        {
            _logger.Information($"DeviceAutoConfigurationManager: User Deactivated.");
            // After this, device events return early, and any pass still pending stops at the
            // activation check.
            _isUserActivated = false;
            _defaultDevicesChangedDebouncer = null;
            _isIncomingSynthesisAbilityEnabled = false;
        }

        public void Receive(AppConfigChangedMessage message)
        {
            _logger.Debug($"DeviceAutoConfigurationManager AppConfigChanged recieved.");
            if (message.AppConfig != null)
            {
                // The speaker's plug state follows the config on every non-null message, even when
                // the flag is unchanged. A message with a null AppConfig is ignored entirely.
                _threadDispatcher.Post(() =>
                {
                    _audioDiscoveryService.PlugElrinexSpeaker(message.AppConfig.IsIncomingSynthesisAbilityEnabled);
                });
                if (message.AppConfig.IsIncomingSynthesisAbilityEnabled != _isIncomingSynthesisAbilityEnabled)
                {
                    _isIncomingSynthesisAbilityEnabled = message.AppConfig.IsIncomingSynthesisAbilityEnabled;
                    _logger.Information($"DeviceAutoConfigurationManager change in IsIncomingSynthesisAbilityEnabled : {_isIncomingSynthesisAbilityEnabled}");
                    // Only a switch to enabled starts a pass. Switching off leaves the current
                    // default speaker as it is.
                    if (_isIncomingSynthesisAbilityEnabled)
                    {
                        _defaultDevicesChangedDebouncer?.Invoke();
                    }
                }

                if (message.AppConfig.AutoConfiguration != _isAutoConfigEnabled)
                {
                    _isAutoConfigEnabled = message.AppConfig.AutoConfiguration;
                    // Both directions start a pass. When auto configuration is turned off, that
                    // pass stops at its check and changes nothing.
                    _defaultDevicesChangedDebouncer?.Invoke();
                    _logger.Information($"DeviceAutoConfigurationManager change in AutoConfiguration : {_isAutoConfigEnabled}");
                }
            }
        }

        private void InitializeDevicesChangedDebouncer()
        {
            // Each debounced callback moves to the dispatcher thread and logs an exception from
            // the pass instead of letting it propagate.
            _defaultDevicesChangedDebouncer = new Debouncer(TimeSpan.FromMilliseconds(500), delegate
            {
                _threadDispatcher.Post(delegate
                {
                    _logger.Information("DeviceAutoConfigurationManager defaultDevicesChangedDebouncer timer");
                    try
                    {
                        DetectAndSetElrinexDevicesAsDefault();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("DeviceAutoConfigurationManager Devices Changed Debouncer failed: " + ex.Message);
                    }
                });
            });
        }

        private void DetectAndSetElrinexDevicesAsDefault()
        {
            // The flags are read when the debounced pass runs, not when it was requested, so a
            // deactivation or disable in between cancels it.
            if (!_isUserActivated)
            {
                _logger.Information("DeviceAutoConfigurationManager User not activated");
                return;
            }

            if (!_isAutoConfigEnabled)
            {
                _logger.Information("DeviceAutoConfigurationManager Auto configuration not enabled");
                return;
            }

            // The speaker is handled only while incoming synthesis is enabled, matching its plug
            // state.
            _threadDispatcher.Post(() =>
            {
                HandleDefaultElrinexMicDeviceChange();
                if (_isIncomingSynthesisAbilityEnabled)
                {
                    HandleDefaultElrinexSpeakerDeviceChange();
                }
            });
        }

        public void OnDefaultDeviceChanged(object sender, DefaultDeviceChangedEventArgs e)
        {
            if (!_isUserActivated)
            {
                _logger.Debug("DeviceAutoConfigurationManager User not activated");
                return;
            }

            // A change whose device name contains "Elrinex Virtual Audio" is ignored, so Elrinex
            // becoming the default does not start another pass. If the device cannot be resolved,
            // the change is handled like any other.
            if (e.TryGetDevice(out var device) && device?.FriendlyName != null && device.FriendlyName.Contains("Elrinex Virtual Audio", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _logger.Information("DeviceAutoConfigurationManager Default device change detected for " + e.DeviceId);
            _defaultDevicesChangedDebouncer?.Invoke();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Unhooks the event, unregisters from the messenger and disposes the current debouncer,
        /// once only. Later calls return at the flag, which is set only on the disposing path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _notificationClientWrapper.DefaultDeviceChanged -= OnDefaultDeviceChanged;
                Messenger.UnregisterAll(this);
                _defaultDevicesChangedDebouncer?.Dispose();
                _disposed = true;
            }
        }

        /// <summary>
        /// Unplugs both devices directly on the calling thread, without the dispatcher, and leaves
        /// the activation flag unchanged.
        /// </summary>
        public void PlugOutElrinexDevices()
        {
            _logger.Information("PlugOutElrinexDevices");
            _audioDiscoveryService?.PlugElrinexMicrophone(false);
            _audioDiscoveryService?.PlugElrinexSpeaker(false);
        }

        /// <summary>
        /// Returns early when Elrinex already holds both default roles. Otherwise it acts if any
        /// role Elrinex lacks was last set by this class at least five seconds ago, or never.
        /// </summary>
        private void HandleDefaultElrinexMicDeviceChange()
        {
            // Both out values come from one query. isDefaultDevice pairs with the MM timestamp and
            // isDefaultCommunication with the Communication one.
            _audioDiscoveryService.IsElrinexMicrophoneDefaultInputDevice(out bool isDefaultCommunication, out bool isDefaultDevice);
            if (isDefaultCommunication && isDefaultDevice)
            {
                _logger.Information("DeviceAutoConfigurationManager Elrinex mic is already default mic");
                return;
            }

            // Example: this class set the communication role at time T and the user moves it away
            // at T+3s. The check T <= T-2s is false, so nothing is set and NotOverride is logged.
            // The same change at T+6s gives T <= T+1s, so Elrinex is set again. A role Elrinex
            // already holds never causes a retry on its own.
            if ((!isDefaultCommunication && _lastTimeStampDefaultElrinexMicCommunication <= DateTime.Now.AddSeconds(-5))
                || (!isDefaultDevice && _lastTimeStampDefaultElrinexMicMM <= DateTime.Now.AddSeconds(-5)))
            {
                var isManageToSetDevice = false;
                // Get the value - it triggers a change in default input device, if needed.
                if (isManageToSetDevice = _audioDiscoveryService.SetElrinexMicrophoneAsDefaultDevice())
                {
                    _audioDiscoveryService.EnableElrinexDevices();

                    // again, because elrinex was disabled at first.
                    isManageToSetDevice = _audioDiscoveryService.SetElrinexMicrophoneAsDefaultDevice();
                }

                // Only the roles that were missing get a fresh timestamp, so the other role's
                // five-second window is untouched.
                if (isManageToSetDevice)
                {
                    if (!isDefaultCommunication)
                        _lastTimeStampDefaultElrinexMicCommunication = DateTime.Now;
                    if (!isDefaultDevice)
                        _lastTimeStampDefaultElrinexMicMM = DateTime.Now;
                    _logger.Information($"DeviceAutoConfigurationManager(mic) setting default device, communication device: {isDefaultCommunication}, default device: {isDefaultDevice}");
                    _telemetryService.LogEvent(
                        new AutoConfigureElrinexAsDefaultMicEvent(
                            DefaultMicAction.OverrideDefaultToElrinexSuccess));
                }
                else
                {
                    _logger.Error("DeviceAutoConfigurationManager(mic) : failed to set Elrinex as default device");
                    _telemetryService.LogEvent(
                        new AutoConfigureElrinexAsDefaultMicEvent(
                            DefaultMicAction.OverrideDefaultToElrinexFailed));
                }
            }
            else
            {
                // Reached when every missing role is still inside its five-second window.
                _telemetryService.LogEvent(
                    new AutoConfigureElrinexAsDefaultMicEvent(
                        DefaultMicAction.NotOverrideDefaultToElrinex));
                _logger.Information($"DeviceAutoConfigurationManager not setting default device(mic) as app set it at {_lastTimeStampDefaultElrinexMicCommunication.ToUniversalTime()} ");
            }
        }

        /// <summary>
        /// Follows the same flow as the mic handler, using the output device, the speaker
        /// timestamps and the speaker telemetry events.
        /// </summary>
        private void HandleDefaultElrinexSpeakerDeviceChange()
        {
            _audioDiscoveryService.IsElrinexSpeakerDefaultOutputDevice(out bool isDefaultCommunication, out bool isDefaultDevice);
            if (isDefaultCommunication && isDefaultDevice)
            {
                _logger.Information("DeviceAutoConfigurationManager Elrinex speaker is already default speaker");
                return;
            }

            // As for the mic, a missing role is retried only if its own timestamp is at least five
            // seconds old.
            if ((!isDefaultCommunication && _lastTimeStampDefaultElrinexSpeakerCommunication <= DateTime.Now.AddSeconds(-5))
                || (!isDefaultDevice && _lastTimeStampDefaultElrinexSpeakerMM <= DateTime.Now.AddSeconds(-5)))
            {
                var isManageToSetDevice = false;
                // Get the value - it triggers a change in default output device, if needed.
                if (isManageToSetDevice = _audioDiscoveryService.SetElrinexSpeakerAsDefaultDevice())
                {
                    _audioDiscoveryService.EnableElrinexDevices();

                    // again, because elrinex was disabled at first.
                    isManageToSetDevice = _audioDiscoveryService.SetElrinexSpeakerAsDefaultDevice();
                }

                // Only the roles that were missing before this attempt are stamped with the
                // current time.
                if (isManageToSetDevice)
                {
                    if (!isDefaultCommunication)
                        _lastTimeStampDefaultElrinexSpeakerCommunication = DateTime.Now;
                    if (!isDefaultDevice)
                        _lastTimeStampDefaultElrinexSpeakerMM = DateTime.Now;
                    _logger.Information($"DeviceAutoConfigurationManager(speaker) setting default device, communication device: {isDefaultCommunication}, default device: {isDefaultDevice}");
                    _telemetryService.LogEvent(
                        new AutoConfigureElrinexAsDefaultSpeakerEvent(
                            DefaultSpeakerAction.OverrideDefaultToElrinexSuccess));
                }
                else
                {
                    _logger.Error("DeviceAutoConfigurationManager(speaker) failed to set Elrinex as default device");
                    _telemetryService.LogEvent(
                        new AutoConfigureElrinexAsDefaultSpeakerEvent(
                            DefaultSpeakerAction.OverrideDefaultToElrinexFailed));
                }
            }
            else
            {
                // Logged when every missing speaker role was set by this class less than five
                // seconds ago.
                _telemetryService.LogEvent(
                    new AutoConfigureElrinexAsDefaultSpeakerEvent(
                        DefaultSpeakerAction.NotOverrideDefaultToElrinex));
                _logger.Information($"DeviceAutoConfigurationManager not setting default device(speaker) as app set it at {_lastTimeStampDefaultElrinexSpeakerCommunication.ToUniversalTime()} ");
            }
        }
    }
}
