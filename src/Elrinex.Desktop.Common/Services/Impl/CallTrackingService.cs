/*
 * Tracks the audio sessions on one input device and turns their state changes into app messages,
 * telemetry events and a UI-bound collection. Initialize finds the device, subscribes to
 * new-session notifications and starts a debounced refresh. Session creation, state changes and
 * disconnects all call the same 750 ms debouncer, which posts RefreshAudioSessionsList onto the
 * thread dispatcher. The refresh filters the enumerated sessions, runs a compatibility check on
 * each new one and queues its handler into _sessions on the UI dispatcher, where every add and
 * remove of _sessions happens. Every change to _sessions sends an
 * AudioSessionCollectionChangedEvent, and Dispose unhooks all of it.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using CommunityToolkit.Mvvm.Messaging;
using CoreAudioLib;
using CoreAudioLib.Enums;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Serilog;

namespace Elrinex.Desktop.Common.Services.Impl;

public class CallTrackingService : ICallTrackingService, IDisposable
{
    /// <summary>
    /// A single Reset argument object, reused each time OnAudioSessionChanged re-raises the
    /// collection message; Sessions_CollectionChanged never reads it.
    /// </summary>
    private readonly NotifyCollectionChangedEventArgs _sessionEventArgs = new(
        NotifyCollectionChangedAction.Reset);

    /// <summary>
    /// Checker type passed to RunSingle for every newly added session; its result is cast to
    /// AudioSessionAppReport.
    /// </summary>
    private static readonly Type _appSessionChecker = typeof(Models.Compatibility.Checkers.AudioSessionsAppChecker);
    /// <summary>
    /// One permit, so the enumerate-and-add loop of one refresh finishes before another starts,
    /// even though a refresh awaits the compatibility check mid-loop.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    private readonly ILogger _logger;
    private readonly ICommonSettings _commonSettings;
    private readonly ITelemetryService _telemetryService;
    private readonly IAudioDeviceService _audioDeviceService;
    private readonly IMachineInfoService _machineInfoService;
    private readonly IConverterEngine _converterEngine;
    private readonly IAudioDiscoveryService _audioDiscoveryService;
    private readonly IModelService _modelService;
    private readonly IAudioPipelineService _audioPipelineService;
    private readonly ICompatibilityService _compatibilityService;
    private readonly IMessenger _messenger;
    private readonly IThreadDispatcher _threadDispatcher;
    private readonly IDispatcher _uiDispatcher;
    /// <summary>
    /// Compared against processName.ToLower(), so entries must stay lowercase to match.
    /// </summary>
    private readonly List<string> _ignoredApplications = ["systemsettings", "rundll32", "svchost"];
    
    /// <summary>
    /// Set only in Initialize, and only when the discovery service returns a device; the manager
    /// and notification stay null otherwise, which the refresh and Dispose check.
    /// </summary>
    private MMDevice? _device;
    private AudioSessionManager2? _audioSessionManager;
    private AudioSessionNotification? _audioSessionNotification;
    private bool _isDisposed;
    /// <summary>
    /// Collapses bursts of triggers into one refresh, and created once here so every handler shares
    /// it.
    /// </summary>
    private Debouncer _audioSessionsChangedDebouncer;
    /// <summary>
    /// Added to and removed from only inside _uiDispatcher callbacks, but read on the thread
    /// dispatcher for duplicate checks, so those reads can miss adds still queued.
    /// </summary>
    private ObservableCollection<AudioSessionEventsHandler> _sessions = [];
    
    public CallTrackingService(
        ILogger logger,
        ICommonSettings commonSettings,
        ITelemetryService telemetryService,
        IAudioDeviceService audioDeviceService,
        IMachineInfoService machineInfoService,
        IAudioDiscoveryService audioDiscoveryService,
        IModelService modelService,
        IAudioPipelineService audioPipelineService,
        IConverterEngine converterEngine,
        ICompatibilityService compatibilityService,
        IMessenger messenger,
        IThreadDispatcher threadDispatcher,
        IDispatcher dispatcher)
    {
        
        _audioDeviceService = audioDeviceService;
        _audioDiscoveryService = audioDiscoveryService;
        _logger = logger;
        _commonSettings = commonSettings;
        _telemetryService = telemetryService;
        _modelService = modelService;
        _audioPipelineService = audioPipelineService;
        _machineInfoService = machineInfoService;
        _converterEngine = converterEngine;
        _messenger = messenger;
        _threadDispatcher = threadDispatcher;
        _compatibilityService = compatibilityService;
        _uiDispatcher = dispatcher;
        
        // Hooked before anything can add a session, so every add and remove produces a message.
        _sessions.CollectionChanged += Sessions_CollectionChanged;
        // The refresh calls VerifyThread, so the debounced callback must post to the thread
        // dispatcher rather than run on the debouncer's own callback.
        _audioSessionsChangedDebouncer = new Debouncer(TimeSpan.FromMilliseconds(750),
            () =>
            {
                _threadDispatcher.Post(() =>
                {
                    try
                    {
                        // The returned Task is not awaited; the posted delegate ends at the first
                        // await and the method logs its own failures in its own catch blocks.
                        RefreshAudioSessionsList();
                    }
                    catch (Exception e)
                    {
                        _logger.Error($"RefreshAudioSessionsList() from audioSessionChangedDebouncer failed: {e.Message}");
                    }
                });
            });
    }

    /// <summary>
    /// Sends the current count and the live collection itself, whatever action e describes.
    /// </summary>
    private void Sessions_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        _messenger.Send(new AudioSessionCollectionChangedEvent(_sessions.Count, _sessions));
    }
    
    /// <summary>
    /// Must run on the thread dispatcher's thread. Any failure is logged and reported as telemetry,
    /// not rethrown, leaving the service without a manager.
    /// </summary>
    public void Initialize()
    {
        try
        {
            _threadDispatcher.VerifyThread();
            _device = _audioDiscoveryService.GetElrinexInputMMDevice();

            if (_device  != null)
            {
                _audioSessionManager = AudioSessionManager2.FromDevice(_device);
                _audioSessionNotification = new AudioSessionNotification();
                // The notification object is kept in a field so Dispose can unregister the same
                // instance.
                _audioSessionManager.RegisterSessionNotification(_audioSessionNotification);
                _audioSessionManager.SessionCreated += OnSessionCreated;
                // Populates the list with sessions that already exist, since SessionCreated only
                // reports later ones.
                _audioSessionsChangedDebouncer.Invoke();
            }
        }
        catch (Exception e)
        {
            _logger.Error("CallTrackingService.Initialize() failed: " +  e.Message);
            _telemetryService.LogExceptionEvent(new AudioSessionNotificationInitializeFailedEvent(), e);
        }
    }
    
    /// <summary>
    /// Enumerates the device's sessions and adds one handler per new, running, non-ignored process
    /// name; handlers whose process has exited are queued for removal.
    /// </summary>
    private async Task RefreshAudioSessionsList()
    {
        try
        {
            _threadDispatcher.VerifyThread();

            if (_audioSessionManager == null)
            {
                _logger.Warning("CallTrackingService.RefreshAudioSessionsList() _audioSessionManager is null");
                return;
            }

            using AudioSessionEnumerator? sessionEnumerator = _audioSessionManager.GetSessionEnumerator() ;

            if (sessionEnumerator == null)
            {
                _logger.Warning("CallTrackingService.RefreshAudioSessionsList() -> sessionEnumerator is null");
                return;
            }

            // Taken only after both null checks, so the early returns never need a release.
            await _semaphore.WaitAsync();
            try
            {
                foreach (AudioSessionControl2 session in sessionEnumerator)
                {
                    // The system sounds session is never tracked.
                    if (session.IsSystemSoundSession) continue;
                    
                    var pid = session.ProcessId;
                    string? processName;

                    // GetProcessById throws when no process has that id, which is how an exited
                    // session process is detected.
                    try
                    {
                        var process = Process.GetProcessById(pid);
                        processName = process.ProcessName;
                    }
                    catch (Exception)
                    {
                        _logger.Information(
                            $"CallTrackingService.RefreshAudioSessionsList() Session process is not running -> PID: {pid}. Cleaning up.");
                        // Removes the first tracked handler with the dead PID and unhooks its
                        // events, on the UI dispatcher like every other mutation.
                        _uiDispatcher.BeginInvoke(() =>
                        {
                            var sessionToRemove = _sessions.FirstOrDefault(x => x.ProcessId == pid);
                            if (sessionToRemove != null)
                            {
                                _sessions.Remove(sessionToRemove);
                                sessionToRemove.AudioSessionChanged -= OnAudioSessionChanged;
                                sessionToRemove.AudioSessionDisconnected -= OnAudioSessionDisconnected;
                            }
                        });

                        continue;
                    }

                    _logger.Information("CallTrackingService.RefreshAudioSessionsList() ProcessName for consideration: " +
                                        processName);

                    // Example: two Chrome sessions with PIDs 100 and 200; the second is skipped by
                    // the case-insensitive name check, so each process name is tracked once. PID 0
                    // and ignored names are also skipped.
                    if (pid > 0 &&
                        !_sessions.Any(x => x.ProcessId == pid) &&
                        !_sessions.Any(x => x.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)) &&
                        !_ignoredApplications.Contains(processName.ToLower()))
                    {
                        _logger.Information("CallTrackingService.RefreshAudioSessionsList() Adding process: " + processName);
                        var sessionEventsHandler = new AudioSessionEventsHandler(_logger, session);
                        // Awaited while holding the semaphore, so a slow check delays every queued
                        // refresh.
                        var report = await _compatibilityService.RunSingle(_appSessionChecker, sessionEventsHandler.ProcessName);

                        // A null report leaves the handler without an AudioSessionReport; it is
                        // still added.
                        if (report != null)
                        {
                            sessionEventsHandler.AudioSessionReport = (Models.Compatibility.Reports.AudioSessionAppReport)report;
                        }

                        _uiDispatcher.BeginInvoke(() =>
                        {
                            // Checked again here because adds queued by this loop or an earlier
                            // refresh may not have run when the outer check read _sessions.
                            if (_sessions.Any(x =>
                                    x.ProcessName.Equals(sessionEventsHandler.ProcessName, StringComparison.OrdinalIgnoreCase)))
                            {
                                // It may already contains this session
                                return;
                            }

                            // Added before its events are hooked, so listeners of the collection
                            // message see it before any state change message for it.
                            _sessions.Add(sessionEventsHandler);
                            sessionEventsHandler.AudioSessionChanged += OnAudioSessionChanged;
                            sessionEventsHandler.AudioSessionDisconnected += OnAudioSessionDisconnected;
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // Catches enumeration and per-session failures; the finally still releases the
                // semaphore.
                _logger.Warning("CallTrackingService.RefreshAudioSessionsList() failed: " + e.Message);
            }
            finally
            {
                _semaphore.Release();
            }
        }
        catch (Exception e)
        {
            // Catches failures before the semaphore is taken, such as VerifyThread or
            // GetSessionEnumerator.
            _logger.Warning("CallTrackingService.RefreshAudioSessionsList() failed: " + e.Message);
        }
    }
    
    /// <summary>
    /// New sessions are not handled one by one; they only schedule a full refresh.
    /// </summary>
    private void OnSessionCreated(object? sender, SessionCreatedEventArgs e)
    {
        _audioSessionsChangedDebouncer?.Invoke();
    }
    
    /// <summary>
    /// Called by a handler on a state change; all work is posted to the thread dispatcher and
    /// errors are logged there.
    /// </summary>
    private void OnAudioSessionChanged(AudioSessionEventsHandler sessionEventsHandler, AudioSessionState state)
    {
        _threadDispatcher.Post(() =>
        {
            try
            {
                // Gather basic info we want to log or send to Telemetry
                var isElrinexSpeakerMuted = _audioDeviceService.IsElrinexSpeakerMuted();
                var isElrinexMicMuted = _audioDeviceService.IsElrinexMicrophoneMuted();
                var endpointDevice = _audioDeviceService.SelectedInputDevice;

                // Both mute states were read above, before this call, so telemetry reports the
                // speaker state from before it was unmuted.
                _audioDeviceService.EnsureElrinexOutputDeviceUnMuted();

                // Notify the rest of the app about the session changes
                _messenger.Send(new AudioSessionChangedMessage(sessionEventsHandler, state));

                // Log a telemetry event for new/changed session state
                _telemetryService.LogEvent(new AudioSessionStateChangedEvent(
                    ProcessName: sessionEventsHandler.ProcessName,
                    State: sessionEventsHandler.State,
                    IsElrinexEnabled: _audioPipelineService.IsSynthesisEnabled,
                    ModelVersion: _modelService.ModelVersion,
                    ModelSpecialization: _commonSettings.Specialization,
                    IsElrinexMicrophoneMuted: _audioDeviceService.IsElrinexMicrophoneMuted(),
                    WasElrinexSpeakerMuted: isElrinexSpeakerMuted,
                    IsInputDeviceMuted: _audioDeviceService.IsSelectedInputDeviceMuted()));
                
                // If the session is disconnected, remove it from the UI collection
                if (state == AudioSessionState.AudioSessionStateExpired)
                {
                    // Expired sessions are removed and unhooked, and no call telemetry is logged;
                    // the finally block still runs after the return.
                    _uiDispatcher.BeginInvoke(() =>
                    {
                        _sessions.Remove(sessionEventsHandler);
                        sessionEventsHandler.AudioSessionChanged -= OnAudioSessionChanged;
                        sessionEventsHandler.AudioSessionDisconnected -= OnAudioSessionDisconnected;
                    });
                    return;
                }

                // Duration comes from the handler and is used only when the state is not Active.
                var duration = sessionEventsHandler.GetSessionDuration();
                var eventTimeUtc = DateTime.UtcNow;

                // If it’s a real call (≥ 1 minute), log call-specific telemetry
                if (state != AudioSessionState.AudioSessionStateActive)
                {
                    // Any non-Active, non-Expired state counts as a call end. Example: 45 s only
                    // logs a warning; 60 s or more logs CallEndedEvent.
                    if (duration >= TimeSpan.FromSeconds(60))
                    {
                        var callEndedEvent = new CallEndedEvent(
                            InputDeviceName: endpointDevice?.DisplayName ?? string.Empty,
                            ProcessName: sessionEventsHandler.ProcessName,
                            IsElrinexMicMuted: isElrinexMicMuted,
                            IsElrinexSpeakerMuted: isElrinexSpeakerMuted,
                            CallDuration: duration,
                            IsElrinexEnabled: _audioPipelineService.IsSynthesisEnabled,
                            ModelVersion: _modelService.ModelVersion,
                            ModelSpecialization: _modelService.SpecializationDisplay,
                            EngineVersion: _machineInfoService.EngineVersion,
                            CallEndTimeUtc: eventTimeUtc);

                        _logger.Information($"CallTrackingService.OnAudioSessionChanged() Call ended with ({sessionEventsHandler.DisplayName}): Telemetry: {callEndedEvent}");
                        _telemetryService.LogEvent(callEndedEvent);
                    }
                    else
                    {
                        _logger.Warning($"CallTrackingService.OnAudioSessionChanged() Call ended with ({sessionEventsHandler.DisplayName}): Duration: {duration} < 60s, telemetry not fired");
                    }
                }
                else
                {
                    // Every transition to Active counts as a call start, with no duration
                    // threshold.
                    _logger.Information("CallTrackingService.OnAudioSessionChanged() Call Started with:: (" + sessionEventsHandler.DisplayName + ")");  

                    var callStartedEvent = new CallStartedEvent(
                        InputDeviceName: endpointDevice?.DisplayName ?? string.Empty,
                        ProcessName: sessionEventsHandler.ProcessName,
                        IsElrinexMicMuted: isElrinexMicMuted,
                        IsElrinexSpeakerMuted: isElrinexSpeakerMuted,
                        IsElrinexEnabled: _audioPipelineService.IsSynthesisEnabled,
                        ModelVersion: _modelService.ModelVersion,
                        ModelSpecialization: _modelService.SpecializationDisplay,
                        EngineVersion: _machineInfoService.EngineVersion,
                        CallStartTimeUtc: eventTimeUtc);

                    _telemetryService.LogEvent(callStartedEvent);
                }

            }
            catch (Exception e)
            {
                _logger.Error(e, "CallTrackingService.OnAudioSessionChanged() error: " + e.Message);
            }
            finally
            {
                // Debounce re-check for sessions being added/removed
                _audioSessionsChangedDebouncer?.Invoke();
                // Queued after any removal posted above, so listeners get a fresh count even when
                // _sessions did not change.
                _uiDispatcher.BeginInvoke(() => { Sessions_CollectionChanged(_sessions, _sessionEventArgs); });
            }
        });
    }

    /// <summary>
    /// Called by a handler when its session disconnects: telemetry goes to the thread dispatcher,
    /// removal to the UI dispatcher, and a refresh is scheduled in every case.
    /// </summary>
    private void OnAudioSessionDisconnected(
        AudioSessionEventsHandler sessionEventsHandler,
        AudioSessionDisconnectReason disconnectReason)
    {
        try
        {
            _logger.Information($"OnAudioSessionDisconnected() {sessionEventsHandler.DisplayName} {sessionEventsHandler.ProcessName} {sessionEventsHandler.State} {disconnectReason}");

            _threadDispatcher.Post(() =>
            {
                // Fire a disconnected event for telemetry
                _telemetryService.LogEvent(
                    new AudioSessionStateDisconnectedEvent(
                        sessionEventsHandler.SessionId,
                        sessionEventsHandler.ProcessName,
                        sessionEventsHandler.State,
                        disconnectReason));
            });


            // Remove from UI
            _uiDispatcher.BeginInvoke(() =>
            {
                // Unhooked before removal so no further events from this handler reach the
                // service.
                sessionEventsHandler.AudioSessionChanged -= OnAudioSessionChanged;
                sessionEventsHandler.AudioSessionDisconnected -= OnAudioSessionDisconnected;
                _sessions.Remove(sessionEventsHandler);
            });
        }
        catch (Exception e)
        {
            _logger.Error(e, "OnAudioSessionDisconnected() error: " + e.Message);
        }
        finally
        {
            _audioSessionsChangedDebouncer?.Invoke();
        }
    }    
    
    /// <summary>
    /// Standard dispose pattern; SuppressFinalize skips a finalizer if a derived class adds one.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // A second call does nothing.
        if (_isDisposed)
        {
            return;
        }

        if (disposing)
        {
            if (_audioSessionManager != null)
            {
                _audioSessionManager.SessionCreated -= OnSessionCreated;
                // The notification is always created together with the manager in Initialize, so
                // it is not null when the manager is not.
                _audioSessionManager.UnregisterSessionNotification(_audioSessionNotification!);
            }

            // Unhooks every tracked handler; the collection itself is not cleared.
            foreach (var session in _sessions)
            {
                session.AudioSessionChanged -= OnAudioSessionChanged;
                session.AudioSessionDisconnected -= OnAudioSessionDisconnected;
            }

            // Also disposes the injected discovery service and the device it returned.
            _audioDiscoveryService.Dispose();
            _device?.Dispose();
            _audioSessionManager?.Dispose();
            _semaphore?.Dispose();
            _audioSessionsChangedDebouncer?.Dispose();
        }

        _isDisposed = true;
    }
}
