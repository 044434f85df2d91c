/*
 * Tracks one application's audio session. The constructor reads the session's process, name and
 * current state and subscribes to its state-change and disconnect events. OnStateChanged records
 * when the session became active and when it stopped, under a lock shared with GetSessionDuration,
 * then logs and forwards the new state to AudioSessionChanged. OnSessionDisconnected only logs and
 * forwards the reason. Subscribers receive the handler itself, so they can read the session's
 * process and identity.
 */
using System.Diagnostics;
using CoreAudioLib;
using CoreAudioLib.Enums;
using Elrinex.Desktop.Common.Models.Compatibility.Reports;
using Serilog;

namespace Elrinex.Desktop.Common.Models;

/// <summary>
/// Follows the audio session of one application: its state changes and disconnection, and how long it has been active.
/// </summary>
public class AudioSessionEventsHandler
{
    private readonly ILogger _logger;
    private readonly object _sync = new();
    private DateTime? _activeSinceUtc;
    private DateTime? _activeUntilUtc;

    public AudioSessionEventsHandler(ILogger logger, AudioSessionControl2 session)
    {
        _logger = logger;

        // GetProcessById throws when the process has already exited, so construction fails for
        // such a session; the Process is disposed right after its name is read.
        using var process = Process.GetProcessById(session.ProcessId);
        ProcessId = session.ProcessId;
        ProcessName = process.ProcessName;
        DisplayName = string.IsNullOrEmpty(session.DisplayName) ? ProcessName : session.DisplayName;
        SessionId = session.SessionInstanceIdentifier;
        State = session.State;
        // A session already active at construction is timed from now, not from when it actually
        // became active.
        if (State == AudioSessionState.AudioSessionStateActive)
        {
            _activeSinceUtc = DateTime.UtcNow;
        }

        session.StateChanged += OnStateChanged;
        session.SessionDisconnected += OnSessionDisconnected;
    }

    public event Action<AudioSessionEventsHandler, AudioSessionState>? AudioSessionChanged;

    public event Action<AudioSessionEventsHandler, AudioSessionDisconnectReason>? AudioSessionDisconnected;

    /// <summary>The compatibility report of the application, when it was checked.</summary>
    public AudioSessionAppReport? AudioSessionReport { get; set; }

    public string DisplayName { get; }

    public int ProcessId { get; }

    public string ProcessName { get; }

    public AudioSessionState State { get; private set; }

    public string SessionId { get; }

    /// <summary>
    /// How long the session has been active: since it last became active, until now or until it stopped being active.
    /// </summary>
    public TimeSpan GetSessionDuration()
    {
        lock (_sync)
        {
            if (_activeSinceUtc is null)
            {
                return TimeSpan.Zero;
            }

            // Example: active at 10:00:00 and inactive at 10:00:30 gives 30 seconds whenever it is
            // queried; while still active, the duration keeps growing with the current time.
            return (_activeUntilUtc ?? DateTime.UtcNow) - _activeSinceUtc.Value;
        }
    }

    private void OnStateChanged(object? sender, AudioSessionState state)
    {
        lock (_sync)
        {
            if (state == AudioSessionState.AudioSessionStateActive)
            {
                _activeSinceUtc = DateTime.UtcNow;
                _activeUntilUtc = null;
            }
            else if (State == AudioSessionState.AudioSessionStateActive)
            {
                _activeUntilUtc = DateTime.UtcNow;
            }

            State = state;
        }

        // Logging and the event run outside the lock, so subscriber code never runs while _sync is
        // held.
        _logger.Information($"AudioSessionEventsHandler.OnStateChanged() {ProcessName} ({SessionId}) state changed to {state}");
        AudioSessionChanged?.Invoke(this, state);
    }

    private void OnSessionDisconnected(object? sender, AudioSessionDisconnectReason disconnectReason)
    {
        _logger.Information($"AudioSessionEventsHandler.OnSessionDisconnected() {ProcessName} ({SessionId}) disconnected: {disconnectReason}");
        AudioSessionDisconnected?.Invoke(this, disconnectReason);
    }
}
