/*
 * Finds, inspects and switches Windows audio endpoints, with special handling for the virtual
 * device whose friendly name contains VadName. Endpoint lists and default lookups go through one
 * lazily created MMDeviceEnumerator. Lookups and plug operations for the virtual microphone and
 * speaker go through a lazily created ElrinexVadActivator. Plug requests run the activator's
 * operation through PlugDeviceWithRetry, with attempt counts and timeouts chosen by direction,
 * then report slow or failed plug-ins to telemetry. Default-device and visibility changes go
 * through PolicyConfigClient, and Dispose releases both lazily created objects.
 */
using CoreAudioLib;
using CoreAudioLib.Enums;
using CoreAudioLib.Win32;
using Serilog;
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Telemetry.Events;

namespace Elrinex.Desktop.Common.Services.Impl
{
    public class AudioDiscoveryService : IAudioDiscoveryService, IDisposable
    {
        public const string VadName = "Elrinex Virtual Audio";

        /// <summary>
        /// Plug-in gets 24 attempts with 5000 ms passed as each attempt's timeout, while plug-out
        /// gets a single 2000 ms attempt. A plug-in taking longer than 15 seconds in total is
        /// reported to telemetry.
        /// </summary>
        public const int ElrinexDevPlugInTimeoutMs = 5000;
        public const int ElrinexDevPlugInAttemptCount = 24;
        public const int ElrinexDevPlugOutTimeoutMs = 2000;
        public const int ElrinexDevPlugOutAttemptCount = 1;
        public const double ElrinexDevPluginTelemetryTimeoutSec = 15;

        /// <summary>
        /// Reason texts for ElrinexDevicePlugInWaitTimeEvent; the exception variants get the
        /// exception message appended after a colon.
        /// </summary>
        private static class ElrinexDevPluginTelemetryReasons
        {
            public const string MicTimeThreshold = "Microphone plug-in operation time threshold";
            public const string SpeakerTimeThreshold = "Speaker plug-in operation time threshold";
            public const string MicException = "Microphone plug-in exception";
            public const string SpeakerException = "Speaker plug-in exception";
        }

        /// <summary>
        /// Created on first use and shared by every enumeration and default-endpoint lookup in this
        /// service.
        /// </summary>
        private readonly Lazy<MMDeviceEnumerator> _enumerator = new Lazy<MMDeviceEnumerator>(() => new MMDeviceEnumerator());

        private readonly ILogger _logger;
        private readonly IThreadDispatcher _threadDispatcher;
        private readonly ITelemetryService _telemetryService;
        private readonly Lazy<ElrinexVadActivator> _elrinexVadActivator;

        public AudioDiscoveryService(ILogger logger, IThreadDispatcher threadDispatcher, ITelemetryService telemetryService)
        {
            _logger = logger;
            _threadDispatcher = threadDispatcher;
            _telemetryService = telemetryService;
            // The activator is built on first use with this service's logger, so constructing the
            // service does not create it.
            _elrinexVadActivator = new Lazy<ElrinexVadActivator>(() => new ElrinexVadActivator(_logger));
        }

        public MMDevice GetElrinexInputMMDevice()
        {
            _threadDispatcher.VerifyThread();

            return _elrinexVadActivator.Value.GetElrinexInputMMDevice();
        }

        public MMDevice GetElrinexOutputMMDevice()
        {
            _threadDispatcher.VerifyThread();

            return _elrinexVadActivator.Value.GetElrinexOutputMMDevice();
        }

        public MMDevice GetMMDeviceByDeviceId(DataFlow dataFlow, string deviceId)
        {
            _threadDispatcher.VerifyThread();

            return _elrinexVadActivator.Value.GetMMDeviceByDeviceId(dataFlow, deviceId);
        }

        public IEnumerable<AudioDeviceInfo> GetAudioDevices(DataFlow dataFlow, bool excludeVadDevice)
        {
            _threadDispatcher.VerifyThread();

            // Only active endpoints of the requested direction are listed, and the collection is
            // disposed when the method returns.
            using var deviceCollection = _enumerator.Value.EnumAudioEndpoints(dataFlow, DeviceState.Active);

            var devices = new List<AudioDeviceInfo>();

            foreach (var device in deviceCollection)
            {
                // Exclude devices with FriendlyName == "null"
                if (string.Equals(device.FriendlyName, "null", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Missing names and descriptions become "Unknown" and a missing id becomes empty.
                // DeviceType follows only the requested direction: Render maps to Speaker, and
                // anything else, including All, maps to Microphone.
                devices.Add(new AudioDeviceInfo
                {
                    Name = device.FriendlyName ?? "Unknown",
                    DeviceDescription = device.DeviceDescription ?? "Unknown",
                    DeviceId = device.DeviceId ?? string.Empty,
                    DeviceState = device.DeviceState,
                    DeviceType = dataFlow == DataFlow.Render ? DeviceType.Speaker : DeviceType.Microphone
                });
            }

            _logger.Debug($"GetAudioDevices() (DataFlow: {dataFlow}) (shouldExcludeVadDevice: {excludeVadDevice}) Available endpoints:");

            foreach (var device in devices)
            {
                _logger.Debug($"Name: {device.Name} DisplayName: {device.DisplayName} DeviceId: {device.DeviceId} IsDefault: {device.IsDefault}");
            }

            // The virtual-device filter runs after logging, so the debug list still shows those
            // devices. Matching is a case-insensitive substring test on Name, and both branches
            // return a new list.
            return excludeVadDevice ? devices.Where(x => !x.Name.Contains(VadName, StringComparison.OrdinalIgnoreCase)).ToList() : devices.ToList();
        }

        /// <summary>
        /// Unlike the other lookups, this one does not call VerifyThread. A capture endpoint counts
        /// as USB when its device instance id contains USB\ in any letter case; each match is
        /// logged, reported to telemetry and added to the result.
        /// </summary>
        public IEnumerable<MMDevice> GetUsbInputDevices()
        {
            using var deviceCollection = _enumerator.Value.EnumAudioEndpoints(DataFlow.Capture, DeviceState.Active);

            var usbDevices = new List<MMDevice>();

            foreach (var device in deviceCollection)
            {
                using var propertyStore = device.OpenPropertyStore(StorageAccess.Read);

                // A null string from the property value becomes "Unknown", which never passes the
                // USB test below.
                var deviceInstanceId = propertyStore.GetValue(PropertyKeys.DeviceInstanceId)
                    .ToString() ?? "Unknown";

                if (deviceInstanceId.Contains(@"USB\", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Information($"USB device found: {device.FriendlyName} ({device.DeviceId})");
                    _telemetryService.LogEvent(new UsbDeviceFoundEvent(device.FriendlyName, device.DeviceId));
                    usbDevices.Add(device);
                }
            }

            return usbDevices;
        }

        public AudioDeviceInfo? GetElrinexOutputDevice()
        {
            _threadDispatcher.VerifyThread();

            // The MMDevice is disposed on return and only its name and id are copied. A null
            // device yields empty strings rather than a null result.
            using var elrinexSpeaker = GetElrinexOutputMMDevice();

            return new AudioDeviceInfo
            {
                IsDefault = false,
                Name = elrinexSpeaker?.FriendlyName ?? string.Empty,
                DeviceId = elrinexSpeaker?.DeviceId ?? string.Empty
            };
        }

        /// <summary>
        /// Capture-side counterpart of GetElrinexOutputDevice, with the same disposal and
        /// empty-string rules.
        /// </summary>
        public AudioDeviceInfo? GetElrinexInputDevice()
        {
            _threadDispatcher.VerifyThread();

            using var elrinexMic = GetElrinexInputMMDevice();

            return new AudioDeviceInfo
            {
                IsDefault = false,
                Name = elrinexMic?.FriendlyName ?? string.Empty,
                DeviceId = elrinexMic?.DeviceId ?? string.Empty
            };
        }

        /// <summary>
        /// Returns null when the default capture endpoint for role is named "null", has a name
        /// containing VadName, has no name, or cannot be fetched; only the last case is logged as a
        /// warning.
        /// </summary>
        public AudioDeviceInfo? GetDefaultInputDevice(Role role)
        {
            _threadDispatcher.VerifyThread();

            try
            {
                using var defaultDevice = _enumerator.Value.GetDefaultAudioEndpoint(DataFlow.Capture, role);

                AudioDeviceInfo? deviceInfo = null;

                if (!string.Equals(defaultDevice.FriendlyName, "null", StringComparison.OrdinalIgnoreCase))
                {
                    if (defaultDevice.FriendlyName?.Contains(VadName, StringComparison.OrdinalIgnoreCase) == false)
                    {
                        deviceInfo = new AudioDeviceInfo
                        {
                            IsDefault = true,
                            Name = defaultDevice.FriendlyName ?? string.Empty,
                            DeviceId = defaultDevice.DeviceId ?? string.Empty
                        };
                    }
                }

                return deviceInfo;
            }
            catch (Exception e)
            {
                _logger.Warning("GetDefaultInputDevice() - no input devices found: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Looks only at the Multimedia role and does not filter out the virtual device, so the
        /// result can be the Elrinex speaker; a lookup failure gives null.
        /// </summary>
        public AudioDeviceInfo? GetDefaultOutputDevice()
        {
            _threadDispatcher.VerifyThread();

            try
            {
                using var defaultDevice = _enumerator.Value.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

                return new AudioDeviceInfo
                {
                    IsDefault = true,
                    Name = defaultDevice.FriendlyName,
                    DeviceId = defaultDevice.DeviceId
                };
            }
            catch (Exception e)
            {
                _logger.Warning("GetDefaultOutputDevice() - no output devices found: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Each out flag is true when the default render endpoint for that role has VadName in its
        /// name, ignoring case; a null name gives false. Lookup exceptions are not caught here.
        /// </summary>
        public void IsElrinexSpeakerDefaultOutputDevice(out bool isDefaultCommunication, out bool isDefaultMultiMedia)
        {
            _threadDispatcher.VerifyThread();

            using var defaultDeviceForCommunications = _enumerator.Value.GetDefaultAudioEndpoint(DataFlow.Render, Role.Communications);
            isDefaultCommunication = defaultDeviceForCommunications.FriendlyName?.Contains(VadName, StringComparison.OrdinalIgnoreCase) ?? false;

            using var defaultDeviceForMultimedia = _enumerator.Value.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            isDefaultMultiMedia = defaultDeviceForMultimedia.FriendlyName?.Contains(VadName, StringComparison.OrdinalIgnoreCase) ?? false;
        }

        /// <summary>
        /// Capture-side counterpart of IsElrinexSpeakerDefaultOutputDevice, with the same matching
        /// rules and uncaught lookup exceptions.
        /// </summary>
        public void IsElrinexMicrophoneDefaultInputDevice(out bool isDefaultCommunication, out bool isDefaultMultiMedia)
        {
            _threadDispatcher.VerifyThread();

            using var defaultDeviceForCommunications = _enumerator.Value.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            isDefaultCommunication = defaultDeviceForCommunications.FriendlyName?.Contains(VadName, StringComparison.OrdinalIgnoreCase) ?? false;

            using var defaultDeviceForMultimedia = _enumerator.Value.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
            isDefaultMultiMedia = defaultDeviceForMultimedia.FriendlyName?.Contains(VadName, StringComparison.OrdinalIgnoreCase) ?? false;
        }

        /// <summary>
        /// Plug-in and plug-out differ only in the attempt count and per-attempt timeout handed to
        /// PlugDeviceWithRetry, and only plug-in is timed.
        /// </summary>
        public void PlugElrinexMicrophone(bool plugin)
        {
            _threadDispatcher.VerifyThread();

            _logger.Information("AudioDeviceService.PlugElrinexMicrophone " + (plugin ? "plugged in" : "plugged out"));

            // Wall-clock start time, used both for the slow plug-in check and for the elapsed time
            // reported on failure.
            var operationStartTime = DateTime.Now;

            try
            {
                PlugDeviceWithRetry(plugin,
                    plugin ? ElrinexDevPlugInAttemptCount : ElrinexDevPlugOutAttemptCount,
                    plugin ? ElrinexDevPlugInTimeoutMs : ElrinexDevPlugOutTimeoutMs,
                    _elrinexVadActivator.Value.PlugMicrophone);

                if (plugin)
                {
                    var operationDurationSec = (DateTime.Now - operationStartTime).TotalSeconds;
                    // Example: a plug-in finishing after 16.2 s exceeds the 15 s threshold and
                    // logs a wait-time event carrying 16.2, while one finishing in 3 s logs
                    // nothing.
                    if (operationDurationSec > ElrinexDevPluginTelemetryTimeoutSec)
                    {
                        _telemetryService.LogEvent(new ElrinexDevicePlugInWaitTimeEvent(ElrinexDevPluginTelemetryReasons.MicTimeThreshold, operationDurationSec));
                    }
                }
            }
            catch (ElrinexDriverNotLoadedException)
            {
                // A driver that is not loaded is the only failure that reaches the caller, after a
                // device-not-found telemetry event.
                _logger.Error("PlugElrinexMicrophone failed with ElrinexDriverNotLoadedException");
                _telemetryService.LogEvent(new DeviceNotFoundEvent("No Elrinex microphone device found."));
                throw;
            }
            catch (Exception e)
            {
                // Every other exception, including one rethrown after the last plug-in attempt, is
                // logged and swallowed. Telemetry reuses the wait-time event with the exception
                // message as the reason.
                _logger.Error(e, "PlugElrinexMicrophone failed");

                _telemetryService.LogEvent(new ElrinexDevicePlugInWaitTimeEvent(
                    $"{ElrinexDevPluginTelemetryReasons.MicException}: {e.Message}",
                    (DateTime.Now - operationStartTime).TotalSeconds));
            }
        }

        /// <summary>
        /// Speaker counterpart of PlugElrinexMicrophone; the flow, thresholds and error handling
        /// are the same, with speaker-specific telemetry reasons.
        /// </summary>
        public void PlugElrinexSpeaker(bool plugin)
        {
            _threadDispatcher.VerifyThread();

            _logger.Information("AudioDeviceService.PlugElrinexSpeaker " + (plugin ? "plugged in" : "plugged out"));

            var operationStartTime = DateTime.Now;

            try
            {
                PlugDeviceWithRetry(plugin,
                    plugin ? ElrinexDevPlugInAttemptCount : ElrinexDevPlugOutAttemptCount,
                    plugin ? ElrinexDevPlugInTimeoutMs : ElrinexDevPlugOutTimeoutMs,
                    _elrinexVadActivator.Value.PlugSpeaker);

                if (plugin)
                {
                    var operationDurationSec = (DateTime.Now - operationStartTime).TotalSeconds;
                    if (operationDurationSec > ElrinexDevPluginTelemetryTimeoutSec)
                    {
                        _telemetryService.LogEvent(new ElrinexDevicePlugInWaitTimeEvent(
                            ElrinexDevPluginTelemetryReasons.SpeakerTimeThreshold, operationDurationSec));
                    }
                }
            }
            catch (ElrinexDriverNotLoadedException)
            {
                _logger.Error("PlugElrinexSpeaker failed with ElrinexDriverNotLoadedException");
                _telemetryService.LogEvent(new DeviceNotFoundEvent("No Elrinex speaker device found."));
                throw;
            }
            catch (Exception e)
            {
                _logger.Error(e, "PlugElrinexSpeaker failed");

                _telemetryService.LogEvent(new ElrinexDevicePlugInWaitTimeEvent(
                    $"{ElrinexDevPluginTelemetryReasons.SpeakerException}: {e.Message}",
                    (DateTime.Now - operationStartTime).TotalSeconds));
            }
        }

        public void EnableElrinexDevices()
        {
            _threadDispatcher.VerifyThread();

            var policyConfigClient = new PolicyConfigClient();

            try
            {
                // Searches both directions, active and disabled, and matches VadName
                // case-sensitively, unlike the case-insensitive tests elsewhere. The first failing
                // call ends the loop and is only logged.
                var elrinexDevices = GetAllDevices()
                    .Where(x => x.Name.Contains(VadName, StringComparison.Ordinal));

                foreach (var elrinexDevice in elrinexDevices)
                {
                    _logger.Debug($"AudioDiscoveryService.EnableElrinexDevices Setting Elrinex device {elrinexDevice.Name} ({elrinexDevice.DeviceId}) visibility to enabled");
                    policyConfigClient.SetEndpointVisibility(elrinexDevice.DeviceId, true);
                }
            }
            catch (Exception e)
            {
                _logger.Error($"AudioDiscoveryService.EnableElrinexDevices EnableElrinexDevices enable failed : {e}");
            }
        }

        /// <summary>
        /// This method is meant to set the virtual device as the system's default input device.
        /// </summary>
        public bool SetElrinexMicrophoneAsDefaultDevice()
        {
            // Returns true only when SetDefaultAudioDevice completes for both roles; any exception
            // from it yields false and an information log.
            var retVal = true;

            _threadDispatcher.VerifyThread();

            var elrinexMic = GetElrinexInputDevice();
            if (elrinexMic != null)
            {
                try
                {
                    SetDefaultAudioDevice(elrinexMic);
                }
                catch (Exception e)
                {
                    _logger.Information("SetElrinexMicrophoneAsDefaultDevice, failed to elrinex as default device : " + e.Message);
                    retVal = false;
                }
            }
            else
            {
                _logger.Information($"SetElrinexMicrophoneAsDefaultDevice, failed to elrinex as default device : elrinexMic == null");
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// This method is meant to set the virtual device as the system's default output device.
        /// </summary>
        public bool SetElrinexSpeakerAsDefaultDevice()
        {
            // Speaker counterpart of SetElrinexMicrophoneAsDefaultDevice, with the same result
            // rules.
            _logger.Debug("SetElrinexSpeakerAsDefaultDevice called");
            var retVal = true;

            _threadDispatcher.VerifyThread();

            var elrinexSpeaker = GetElrinexOutputDevice();
            if (elrinexSpeaker != null)
            {
                try
                {
                    SetDefaultAudioDevice(elrinexSpeaker);
                }
                catch (Exception e)
                {
                    _logger.Information("SetElrinexSpeakerAsDefaultDevice, failed to elrinex as default device : " + e.Message);
                    retVal = false;
                }
            }
            else
            {
                _logger.Information($"SetElrinexSpeakerAsDefaultDevice, failed to elrinex as default device : elrinexMic == null");
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Plug operation shape: it takes the direction and a timeout in milliseconds, and returns
        /// true when the attempt succeeded and retrying should stop.
        /// </summary>
        private delegate bool DevicePlugOperation(bool plugin, int timeout);

        /// <summary>
        /// Calls operation up to attemptCount times, stopping at the first true. A false result
        /// retries immediately, and if every attempt returns false the method returns normally with
        /// no signal to the caller. An attemptCount of 0 makes no call.
        /// </summary>
        private void PlugDeviceWithRetry(bool plugin, int attemptCount, int operationTimeout, DevicePlugOperation operation)
        {
            var attemptNumber = 0;

            _logger.Information($"PlugDeviceWithRetry(): plugin: {plugin}, attemptCount: {attemptCount}, operationTimeout: {operationTimeout}, operation: {operation.Method.Name}");

            while (attemptNumber < attemptCount)
            {
                try
                {
                    attemptNumber++;
                    if (operation(plugin, operationTimeout))
                    {
                        break;
                    }
                }
                catch (Exception)
                {
                    // On an exception, plug-out stops retrying and swallows it, while plug-in
                    // keeps trying and rethrows only from the last attempt. Example with 24
                    // attempts: failures on attempts 1 to 23 are logged and retried, and one on
                    // attempt 24 gives 24 >= 24 and is rethrown. So
                    // ElrinexDriverNotLoadedException is retried before reaching the caller.
                    _logger.Information($"PlugDeviceWithRetry(): Operation failed, operation: {operation.Method.Name}, plugin: {plugin}, attempt: {attemptNumber}");

                    // Breaking retry loop if it's a plug out operation
                    if (!plugin)
                        break;

                    // Re-throwing the exception only in case of the last attempt
                    if (attemptNumber >= attemptCount)
                        throw;
                }
            }
        }

        private void SetDefaultAudioDevice(AudioDeviceInfo dev)
        {
            // Both roles are set for the same endpoint in turn; if the Communications call throws,
            // the Multimedia role is left unchanged.
            var policyConfigClient = new PolicyConfigClient();
            _logger.Information($"Setting Elrinex device {dev.Name} ({dev.DeviceId}) to default device");

            // (Web client uses the Role = Communications)
            policyConfigClient.SetDefaultEndpoint(dev.DeviceId, Role.Communications);

            policyConfigClient.SetDefaultEndpoint(dev.DeviceId, Role.Multimedia);
        }

        private List<AudioDeviceInfo> GetAllDevices()
        {
            _threadDispatcher.VerifyThread();

            // Takes all directions and both active and disabled endpoints, so EnableElrinexDevices
            // also sees disabled virtual endpoints.
            using var endpoints = _enumerator.Value.EnumAudioEndpoints(DataFlow.All, DeviceState.Active | DeviceState.Disabled);

            return endpoints.Select(endpoint => new AudioDeviceInfo
            {
                Name = endpoint.FriendlyName,
                DeviceId = endpoint.DeviceId
            }).ToList();
        }

        /// <summary>
        /// Returns false for an empty sequence after logging an error and sending a
        /// device-not-found telemetry event; any non-empty sequence passes.
        /// </summary>
        private bool IsDeviceCountSufficient(IEnumerable<AudioDeviceInfo> devices)
        {
            if (!devices.Any())
            {
                _logger.Error("IsDeviceCountSufficient() failed : No Elrinex Virtual Audio device found.");

                _telemetryService.LogEvent(new DeviceNotFoundEvent("No Elrinex Virtual Audio device found."));

                return false;
            }

            return true;
        }

        #region Dispose pattern impl
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Reading Value creates the activator or enumerator if it was never used, so both exist at
        /// the point they are disposed here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _elrinexVadActivator.Value.Dispose();
                _enumerator.Value.Dispose();
            }
        }
        #endregion
    }
}
