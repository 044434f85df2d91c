/*
 * Runs the voice-conversion audio pipeline through the converter engine: Start picks the
 * directions that can run, unmutes the virtual devices, loads the selected voice model into each
 * direction, and then starts the engine. The outgoing direction needs a selected input device; the
 * incoming direction needs incoming synthesis ability plus a selected output device. Start and
 * Stop share one lock and the running flag, and both must run on the dispatcher thread, so
 * restarts from property setters, the retry path and the missing-samples handler are posted there.
 * A failed start is retried asynchronously until the attempt counter runs out, except after a
 * corrupted-model error. While the pipeline runs, a two-second timer publishes the latency average
 * when monitoring is on.
 */
using CommunityToolkit.Mvvm.Messaging;
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Audio;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Serilog;
using System.Diagnostics;
using System.IO;
using ResourceExtractor = Elrinex.Packages.Desktop.Shared.ResourceExtractor;

namespace Elrinex.Desktop.Common.Services.Impl
{
    public class AudioPipelineService : IAudioPipelineService, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IModelService _modelService;
        private readonly IAudioDeviceService _audioDeviceService;
        private readonly IConverterEngine _converterEngine;
        private readonly ICommonSettings _commonSettings;
        private readonly IModelLocationService _modelLocationService;
        private readonly ISynthesisAvailabilityService _synthesisAvailabilityService;
        private readonly IMachineInfoService _machineInfoService;
        private readonly ITelemetryService _telemetryService;
        private readonly IAudioDiscoveryService _audioDiscoveryService;
        private readonly IProcessSamplesMonitor _processSamplesMonitor;
        private readonly IPerformanceCounterService _performanceCounterService;
        private readonly IMessenger _messenger;
        private readonly IProcessFactory _processFactory;
        private readonly IThreadDispatcher _threadDispatcher;
        private readonly DispatchTimer _latencyTimer;
        private bool _isSynthesisEnabled;
        private bool _isIncomingSynthesisAbilityEnabled;
        private bool _isIncomingSynthesisEnabled;
        private bool _isLatencyMonitoringEnabled;
        private bool _disposedValue;
        /// <summary>
        /// Serializes Start and Stop. Restart does not take this lock itself, so its Stop and Start
        /// each acquire it separately.
        /// </summary>
        private readonly object _lock = new();

        // Controls how many times start should be attempted
        private int _startAudioPipelineAttemptsLeft = MaxAudioPipelineStartAttempts;
        private const int MaxAudioPipelineStartAttempts = 5;

        // Used for calculating audio latency
        private const string LatencyWaveFileName = "latencyinput.wav";

        /// <summary>
        /// Static, so every instance uses the same temp file. It is handed to the engine on every
        /// start, whether monitoring is on or off.
        /// </summary>
        private static readonly string LatencyWaveFilePath = Path.Combine(Path.GetTempPath(), LatencyWaveFileName);

        private bool _isAudioPipelineRunning;

        /// <summary>
        /// Static and set after the first check, so later calls skip the File.Exists test for the
        /// rest of the process.
        /// </summary>
        private static bool _isLatencyWaveFileExtracted = false;

        public AudioPipelineService(
            ILogger logger,
            IConverterEngine converterEngine,
            IModelService modelService,
            IAudioDeviceService audioDeviceService,
            ISynthesisAvailabilityService synthesisAvailabilityService,
            ICommonSettings commonSettings,
            IMachineInfoService machineInfoService,
            ITelemetryService telemetryService,
            IMessenger messenger,
            IAudioDiscoveryService audioDiscoveryService,
            IPerformanceCounterService performanceCounterService,
            IProcessSamplesMonitor processSamplesMonitor,
            IModelLocationService modelLocationService,
            IProcessFactory processFactory,
            IThreadDispatcher threadDispatcher
            )
        {
            _logger = logger;
            _converterEngine = converterEngine;
            _modelService = modelService;
            _audioDeviceService = audioDeviceService;
            _commonSettings = commonSettings;
            _machineInfoService = machineInfoService;
            _synthesisAvailabilityService = synthesisAvailabilityService;
            _telemetryService = telemetryService;
            _messenger = messenger;
            _performanceCounterService = performanceCounterService;
            _processSamplesMonitor = processSamplesMonitor;
            _audioDiscoveryService = audioDiscoveryService;
            _modelLocationService = modelLocationService;
            _processFactory = processFactory;
            _threadDispatcher = threadDispatcher;

            // Two-second interval with LatencyTimerTick as the handler; Start starts it only when
            // latency monitoring is on, and Stop stops it.
            _latencyTimer = new DispatchTimer(TimeSpan.FromSeconds(2), LatencyTimerTick, false);

            // The handler posts a Restart to the dispatcher whenever the monitor reports a window
            // with no processing runs.
            _processSamplesMonitor.ProcessSamplesMissing += OnProcessSamplesMissing;
        }

        public bool IsAudioPipelineRunning
        {
            get { return _isAudioPipelineRunning; }
            // Every assignment sets the process priority, High while running and Normal otherwise,
            // even when the value is unchanged.
            set
            {
                _isAudioPipelineRunning = value;
                _processFactory.GetCurrentProcess().PriorityClass =
                    _isAudioPipelineRunning
                        ? ProcessPriorityClass.High
                        : ProcessPriorityClass.Normal;
            }
        }

        public bool IsLatencyMonitoringEnabled
        {
            get => _isLatencyMonitoringEnabled;
            // Every assignment restarts, even with an unchanged value. Restart starts the pipeline
            // even when it was stopped, so setting this also brings the pipeline up.
            set
            {
                _isLatencyMonitoringEnabled = value;
                _logger.Information("IsLatencyMonitoringEnabled.Set -> Calling AudioPipelineService Restart");
                Restart(); // Latency must be configured at audiopipeline start time
            }
        }

        public bool IsSynthesisEnabled
        {
            get => _isSynthesisEnabled;
            // Applied to the engine live, with no restart. StartAudioPipeline reapplies it at
            // start, combined with synthesis availability.
            set
            {
                _isSynthesisEnabled = value;
                _converterEngine.EnableSynthesis(_isSynthesisEnabled);
            }
        }

        public bool IsIncomingSynthesisAbilityEnabled
        {
            get => _isIncomingSynthesisAbilityEnabled;
            // Only a real change acts. The restart is posted rather than run inline because this
            // flag decides at start time whether the incoming direction exists, and Start checks
            // that it runs on the dispatcher thread.
            set
            {
                if (_isIncomingSynthesisAbilityEnabled != value)
                {
                    _isIncomingSynthesisAbilityEnabled = value;
                    _ = _threadDispatcher.Post(Restart);
                }
            }
        }


        public bool IsIncomingSynthesisEnabled
        {
            get => _isIncomingSynthesisEnabled;
            // An unchanged value is ignored, and the change goes live to the engine. At start it
            // is applied only when the incoming direction is started.
            set
            {
                if (_isIncomingSynthesisEnabled == value) return;
                _isIncomingSynthesisEnabled = value;
                _converterEngine.EnableIncomingStreamSynthesis(_isIncomingSynthesisEnabled);
            }
        }

        /// <summary>
        /// Stops only when the running flag is set, then always calls Start, so the call also
        /// starts a pipeline that was stopped.
        /// </summary>
        public void Restart()
        {
            _logger.Information("AudioPipelineService.Restart() called");

            if (IsAudioPipelineRunning)
            {
                Stop();
            }

            Start();
        }

        public void Start()
        {
            // Names only the directions that were allowed but whose engine pipeline is not
            // running. Example: both allowed and neither running gives "Incoming" first, then
            // "Both"; nothing missing gives an empty string.
            string GetDirectionForError(bool canStartOutgoingPipeline, bool canStartIncomingPipeline)
            {
                var direction = string.Empty;
                if (canStartIncomingPipeline && !_converterEngine.IsIncomingPipelineRunning())
                    direction = "Incoming";
                if (canStartOutgoingPipeline && !_converterEngine.IsOutgoingPipelineRunning())
                    direction = string.IsNullOrEmpty(direction) ? "Outgoing" : "Both";

                return direction;
            }

            lock (_lock)
            {
                // Returns without touching the devices or the engine. The retry counter is reset
                // so that a later failure gets the full number of attempts.
                if (IsAudioPipelineRunning)
                {
                    _logger.Information("AudioPipelineService.Start() -> Attempt to start audio pipeline which is already running.");
                    _startAudioPipelineAttemptsLeft = MaxAudioPipelineStartAttempts; // reset audio pipeline restart attempts 
                    return;
                }

                // Both start as allowed and are cleared below by missing devices or settings. A
                // cleared direction is skipped, not an error.
                var canStartOutgoingPipeline = true;
                var canStartIncomingPipeline = true;
                try
                {
                    _logger.Information("AudioPipelineService.Start() called");
                    // A failure here, or in the device steps before the inner try, skips the retry
                    // logic and goes straight to the outer catch.
                    _threadDispatcher.VerifyThread();

                    //Make our audio devices the Windows defaults if they aren't
                    _audioDiscoveryService.EnableElrinexDevices();

                    AudioDeviceInfo inputDevice = _audioDeviceService.SelectedInputDevice;
                    var inputDeviceId = inputDevice?.DeviceId ?? string.Empty;
                    // A missing input device disables only the outgoing direction. The start
                    // continues so that the incoming direction can still run.
                    if (string.IsNullOrEmpty(inputDeviceId))
                    {
                        _logger.Information("AudioPipelineService.Start() -> no InputDeviceId");
                        canStartOutgoingPipeline = false;
                    }

                    AudioDeviceInfo outputDevice = _audioDeviceService.SelectedOutputDevice;
                    var outputDeviceId = outputDevice?.DeviceId ?? string.Empty;
                    // Incoming needs both the ability setting and an output device; without the
                    // ability, the output device is not checked.
                    if (IsIncomingSynthesisAbilityEnabled)
                    {
                        if (string.IsNullOrEmpty(outputDeviceId))
                        {
                            _logger.Information("AudioPipelineService.Start() -> no OutputDeviceId");
                            canStartIncomingPipeline = false;
                        }
                    }
                    else
                    {
                        canStartIncomingPipeline = false;
                    }

                    // ================== Muting and unmuting device ======================= //
                    try
                    {
                        // remember elrinex_stream mute state
                        var wasElrinexMicrophoneMuted = _audioDeviceService.IsElrinexMicrophoneMuted();
                        _logger.Information($"AudioPipelineService.Start() -> Using [InputDevice: {inputDevice?.DisplayName} {inputDeviceId}]");
                        // The microphone mute state is read just before this unmute, so the start
                        // telemetry reports the state the user had.
                        _audioDeviceService.EnsureElrinexInputDeviceUnMuted();

                        // Stays true when incoming will not start, and the speaker state is then
                        // neither read nor changed.
                        var wasElrinexSpeakerMuted = true;
                        if (canStartIncomingPipeline)
                        {
                            wasElrinexSpeakerMuted = _audioDeviceService.IsElrinexSpeakerMuted();
                            _audioDeviceService.EnsureElrinexOutputDeviceUnMuted();
                            _audioDeviceService.ConfigureElrinexSpeakerForVolNotification();

                            _logger.Information($"AudioPipelineService.Start() -> Using [outputDevice: {outputDevice?.DisplayName} {outputDeviceId}]");
                        }

                        // Prepare latency monitoring if needed
                        if (IsLatencyMonitoringEnabled)
                        {
                            // The wave file must exist before StartAudioPipeline hands its path to
                            // the engine's latency monitor.
                            EnsureLatencyWaveFileExtracted();
                            _latencyTimer.Start();
                        }

                        // The voice supplies the sample rate, frames per buffer, model file and
                        // key used in StartAudioPipeline.
                        VoiceInfo selectedVoice = _modelService.SelectedVoice;
                        StartAudioPipeline(
                            canStartOutgoingPipeline,
                            canStartIncomingPipeline,
                            inputDeviceId,
                            outputDeviceId,
                            selectedVoice,
                            inputDevice,
                            outputDevice,
                            wasElrinexMicrophoneMuted,
                            wasElrinexSpeakerMuted);

                        // Reached whenever StartAudioPipeline returns normally, which includes its
                        // early return when neither direction can start.
                        _processSamplesMonitor.Start();
                    }
                    catch (Exception e)
                    {
                        // Failures are classified by message text for telemetry only; the retry
                        // decision below does not depend on these matches.
                        var direction = GetDirectionForError(canStartOutgoingPipeline, canStartIncomingPipeline);
                        if (e.Message.Contains("Pa_OpenStream failed", StringComparison.OrdinalIgnoreCase))
                        {
                            _telemetryService.LogEvent(new PaOpenStreamFailedEvent(e.Message, direction));
                        }

                        if (e.Message.Contains("Couldn't retrieve output device from collection", StringComparison.OrdinalIgnoreCase))
                        {
                            _telemetryService.LogEvent(new CouldntRetrieveOutputDeviceEvent(e.Message));
                        }

                        if (e.Message.Contains("Couldn't retrieve input device from collection", StringComparison.OrdinalIgnoreCase))
                        {
                            _telemetryService.LogEvent(new CouldntRetrieveInputDeviceEvent(e.Message));
                        }

                        // A corrupted model is not retried. Rethrowing sends it to the outer
                        // catch, which reports it and returns without rethrowing.
                        if (e is CorruptedModelException)
                        {
                            _startAudioPipelineAttemptsLeft = 0;
                            throw;   // Let the caller handle this e.g. replace the model and restart the engine
                        }
                        _startAudioPipelineAttemptsLeft--;

                        if (_startAudioPipelineAttemptsLeft <= 0)
                            throw;

                        _logger.Warning("AudioPipelineService.Start() -> Caught an error. " + e.Message + ". Restarting asynchronously");
                        // The retry is posted to run later, and this return leaves the running
                        // flag false, so the retry's Stop skips stop telemetry.
                        ReattemptPipelineStart();

                        return; // Abort audio pipeline start attempt;
                    }

                    _startAudioPipelineAttemptsLeft = MaxAudioPipelineStartAttempts; // reset audio pipeline restart attempts              
                }
                catch (Exception e)
                {
                    // Handles both rethrows from the inner catch and failures from the earlier
                    // steps. It logs the error, sends it to the UI, and records it in telemetry.
                    _logger.Error(e, e.Message);

                    _messenger.Send(new AudioPipelineErrorMessage(e.Message));

                    _telemetryService.LogExceptionEvent(new AudioPipelineStartFailedEvent(), e, false, "Start");

                    // A missing-driver error is the only case passed on to the caller after
                    // reporting.
                    if (e is ElrinexDriverNotLoadedException)
                    {
                        throw;
                    }

                    // We do not want the exception to bubble up the call stack if audio pipeline fails to start because of a corrupted model file
                    if (e is CorruptedModelException)
                    {
                        return;
                    }

                    // Other failures are swallowed, and the counter is reset so that a later Start
                    // gets the full number of attempts.
                    _startAudioPipelineAttemptsLeft = MaxAudioPipelineStartAttempts; // reset audio pipeline restart attempts
                    return; // the pipeline did not start
                }

                _startAudioPipelineAttemptsLeft = MaxAudioPipelineStartAttempts; // reset audio pipeline restart attempts
                // Reached only after a start that did not fail. The setter also raises the process
                // priority.
                IsAudioPipelineRunning = true;
            }
        }

        /// <summary>
        /// The first part configures the engine, loads models and sends start telemetry, turning an
        /// "invalid hdf5 id" failure into CorruptedModelException. Device selection, synthesis,
        /// latency setup and the engine start come after the try, and their errors propagate
        /// unchanged.
        /// </summary>
        private void StartAudioPipeline(
            bool canStartOutgoingPipeline,
            bool canStartIncomingPipeline,
            string inputDeviceId,
            string outputDeviceId,
            VoiceInfo selectedVoice,
            AudioDeviceInfo inputDevice,
            AudioDeviceInfo outputDevice,
            bool wasElrinexMicrophoneMuted,
            bool wasElrinexSpeakerMuted)
        {
            try
            {
                // Returns before configuring or starting the engine. The caller still starts the
                // samples monitor and marks the pipeline running.
                if (canStartIncomingPipeline == false &&
                    canStartOutgoingPipeline == false)
                {
                    _logger.Warning("AudioPipelineService.Start() cannot start any pipeline");
                    return;
                }

                // Configure audio pipeline with sample rate and frames per buffer
                _converterEngine.Configure(selectedVoice.InputSampleRate, selectedVoice.FramesPerBuffer, IsIncomingSynthesisAbilityEnabled);

                // Load models 
                if (canStartOutgoingPipeline)
                {
                    // The same model file and key are loaded once for each allowed direction.
                    _converterEngine.LoadModel(selectedVoice.FileName, selectedVoice.ModelKey, StreamDirection.Outgoing);
                }

                if (canStartIncomingPipeline)
                {
                    _converterEngine.LoadModel(selectedVoice.FileName, selectedVoice.ModelKey, StreamDirection.Incoming);
                }

                _logger.Information($"AudioPipelineService.Start() -> " +
                    $"Audio Pipeline Started. Model: {selectedVoice.FileName} / {selectedVoice.ModelKey} -> " +
                    $"InputDeviceId: {inputDeviceId} " +
                    $"OutputDeviceId: {outputDeviceId} " +
                    $"outgoing: {canStartOutgoingPipeline}, " +
                    $"incoming {canStartIncomingPipeline} ");

                _logger.Information($"                                " +
                    $"Audio Pipeline Details. SampleRate: {selectedVoice.InputSampleRate} " +
                    $"FramesPerBuffer: {selectedVoice.FramesPerBuffer}");

                _logger.Information($"                                " +
                    $"                        Gender: {selectedVoice.Gender}  VAD: {selectedVoice.VAD} ALC: {selectedVoice.ALC} VOLUMEGAIN: {selectedVoice.VolumeGain}");


                _logger.Information($"........................................................Direction : Can Start Outgoing Stream : {canStartOutgoingPipeline} , Is Incoming Synthesis enabled : {IsIncomingSynthesisAbilityEnabled} Can Start incoming Stream:{canStartIncomingPipeline}");
                // IsSelectedInputDeviceMuted is queried at this point, after the virtual input was
                // unmuted in Start.
                var audioPipelineStartedEvent = new AudioPipelineStartedEvent(
                   selectedVoice.Version,
                   selectedVoice.Gender,
                   selectedVoice.VAD,
                   selectedVoice.VolumeGain,
                   selectedVoice.ALC,
                   selectedVoice.FileName,
                   selectedVoice.ModelKey,
                   selectedVoice.Specialization,
                   inputDevice?.Name ?? string.Empty,
                   outputDevice?.Name ?? string.Empty,
                   _machineInfoService.EngineVersion,
                   wasElrinexMicrophoneMuted,
                   wasElrinexSpeakerMuted,
                   _audioDeviceService.IsSelectedInputDeviceMuted(),
                   IsIncomingSynthesisAbilityEnabled);

                _logger.Information($"AudioPipelineStartedEvent: {audioPipelineStartedEvent}");

                _telemetryService.LogEvent(audioPipelineStartedEvent);
            }
            catch (Exception ex)
            {
                // The conversion uses the voice selected for this start, so the caller knows which
                // model to replace.
                if (ex.Message.Contains("invalid hdf5 id", StringComparison.OrdinalIgnoreCase))
                {
                    // for current voice selection
                    throw new CorruptedModelException(selectedVoice);
                }

                throw;
            }

            // Select audio endpoints
            _converterEngine.UseInputDevice(inputDeviceId);

            var synthesisAvailable = _synthesisAvailabilityService.IsSynthesisAvailable;
            // Set synthesis before starting the engine so it will take affect immediately
            // Sometimes there is a noticeable delay if you enable synthesis after starting the engine
            _converterEngine.EnableSynthesis(synthesisAvailable && IsSynthesisEnabled);

            if (canStartIncomingPipeline)
            {
                _converterEngine.UseOutputDevice(outputDeviceId);
                _converterEngine.EnableIncomingStreamSynthesis(IsIncomingSynthesisEnabled);
            }

            // Latency must be configured at audiopipeline start time
            _converterEngine.EnableLatencyMonitor(IsLatencyMonitoringEnabled, LatencyWaveFilePath);
            // Start the audio pipeline
            _converterEngine.Start();
        }

        /// <summary>
        /// The timer, monitor and engine are stopped even when the flag says not running, which
        /// also cleans up after a failed start. Stop telemetry is sent only for a pipeline that was
        /// marked running.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                _logger.Information("AudioPipelineService.Stop() called.");

                try
                {
                    _threadDispatcher.VerifyThread();
                    // Stop all timers
                    _latencyTimer.Stop();
                    _processSamplesMonitor.Stop();

                    _converterEngine.Stop();

                    if (!IsAudioPipelineRunning)
                    {
                        _logger.Information("AudioPipelineService.Stop() Attempt to stop audio pipeline which not running.");
                        return;
                    }

                    // The setter also drops the process priority back to Normal.
                    IsAudioPipelineRunning = false; // prevents AV from monitoring and restarting  

                    SystemPerformanceInfo perfInfo = _performanceCounterService.GetPerformanceInfo();

                    // Stop telemetry needs an active telemetry session. Otherwise the performance
                    // figures read above are discarded.
                    if (_telemetryService != null && _telemetryService.IsSessionRunning)
                    {
                        var audioPipelineStoppedEvent = new AudioPipelineStoppedEvent(
                            perfInfo.DurationMinutes,
                            perfInfo.TotalFrameDrops,
                            perfInfo.TotalFrameDropsIncomingFlow,
                            perfInfo.SystemCpuP10,
                            perfInfo.SystemCpuP50,
                            perfInfo.SystemCpuP90,
                            perfInfo.SystemCpuP99,
                            perfInfo.ProcessCpuP10,
                            perfInfo.ProcessCpuP50,
                            perfInfo.ProcessCpuP90,
                            perfInfo.ProcessCpuP99,
                            perfInfo.ProcessMemoryMB,
                            perfInfo.SystemCpuAvailable,
                            perfInfo.ProcessCpuAvailable,
                            perfInfo.ProcessMemoryAvailable);

                        _telemetryService?.LogEvent(audioPipelineStoppedEvent);
                    }

                    _logger.Information("AudioPipelineService.Stop() Audio Pipeline Stopped.");
                }
                catch (Exception e)
                {
                    // Errors are logged and reported but not rethrown, so a Restart still goes on
                    // to Start.
                    _logger.Error(e, e.Message);

                    _telemetryService?.LogExceptionEvent(new AudioPipelineStopFailedEvent(), e, false, "Stop");
                }
            }
        }

        /// <summary>
        /// Each retry blocks the dispatcher thread for one second before starting again. Because
        /// the work is posted, it runs after the current Start has released the lock.
        /// </summary>
        private void ReattemptPipelineStart()
        {
            // We make it asynchronous to avoid deadlock
            _threadDispatcher
                .Post(() =>
                      {
                          Stop();
                          _logger.Warning($"Reattempting to start the audio pipeline again in {1000}ms.");
                          Thread.Sleep(1000);
                          Start();
                      });
        }

        /// <summary>
        /// Convert.ToInt32 rounds to the nearest even number on a tie, so 12.5 ms is sent as 12 and
        /// 13.5 ms as 14. Any exception skips that tick.
        /// </summary>
        public void LatencyTimerTick(object? state, EventArgs e)
        {
            try
            {
                _messenger.Send(new LatencyCalculationMessage(Convert.ToInt32(_converterEngine.GetLatencyRunningAverage())));
            }
            catch
            {
                // Do nothing as the running average calculation might not be available at the beginning
            }
        }

        /// <summary>
        /// The window length is truncated or rounded to whole seconds for telemetry, and the
        /// restart is posted because events may arrive off the dispatcher thread.
        /// </summary>
        public void OnProcessSamplesMissing(object? sender, ProcessSamplesMissingEventArgs args)
        {
            _logger.Warning($"Process Samples Timer had 0 runs in {args.WindowTimeSpan.TotalSeconds} seconds while the pipeline was running.  Restarting the audio pipeline to correct.");
            _telemetryService.LogEvent(new ProcessSamplesMissingEvent(Convert.ToInt32(args.WindowTimeSpan.TotalSeconds), IsSynthesisEnabled));
            _ = _threadDispatcher.Post(() => Restart());
        }

        /// <summary>
        /// Only the latency timer is released. A second call does nothing because of the disposed
        /// flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _latencyTimer.Dispose();
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// An existing file at the temp path is kept as is and not overwritten with the embedded
        /// resource.
        /// </summary>
        private static void EnsureLatencyWaveFileExtracted()
        {
            if (!_isLatencyWaveFileExtracted)
            {
                if (!File.Exists(LatencyWaveFilePath))
                {
                    ResourceExtractor.ExtractToFile($"Elrinex.Desktop.App.Resources.{LatencyWaveFileName}", LatencyWaveFilePath);
                }

                _isLatencyWaveFileExtracted = true;
            }
        }
    }
}
