/*
 * Watches Windows session switches and keeps telemetry in step with them. Locking the screen logs
 * a lock event and stops the running telemetry session. Unlocking starts a session if none is
 * running, logs an unlock event and broadcasts a WindowsSessionStateChangedMessage through the
 * messenger. Nothing happens until Start attaches the handler to SystemEvents.SessionSwitch.
 */
using Microsoft.Win32;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Serilog;
using CommunityToolkit.Mvvm.Messaging;

namespace Elrinex.Desktop.Common.Services.Impl;

/// <summary>
/// Implementation of <see cref="IWindowsSessionService"/>
/// </summary>
public class WindowsSessionService : IWindowsSessionService
{
    private readonly ILogger _logger;
    private readonly ITelemetryService _telemetryService;
    private readonly IMessenger _messenger;
    private readonly ITelemetrySession _appRunTelemetrySession;
    
    /// <summary>
    /// Initializes a new instance of the <see cref="WindowsSessionService"/> class.
    /// </summary>
    /// <param name="telemetryService"><see cref="ITelemetryService"/></param>
    public WindowsSessionService(
        ILogger logger, ITelemetryService telemetryService, IMessenger messenger, ITelemetrySession appRunTelemetrySession)
    {
        _logger = logger;
        _telemetryService = telemetryService;
        _messenger = messenger;
        _appRunTelemetrySession = appRunTelemetrySession;
    }

    /// <summary>
    /// start the monitoring service
    /// </summary>
    public void Start()
    {
        // Each call adds another handler, so Start must be called once or every switch is handled
        // more than once.
        SystemEvents.SessionSwitch += OnWindowsSessionSwitched;
    }

    private void OnWindowsSessionSwitched(object sender, SessionSwitchEventArgs e)
    {
        _logger.Information($"OnWindowsSessionSwitched() reason = {e.Reason}");
        // Read once before the switch, so each branch acts on the session state at the moment the
        // event arrived.
        var isSessionRunning = _telemetryService.IsSessionRunning;

        // Reasons other than lock and unlock, such as logon, logoff or remote connect, match no
        // case and produce only the log line above.
        switch (e.Reason)
        {
            case SessionSwitchReason.SessionLock:
                _logger.Information("OnWindowsSessionSwitched() Screen Locked");
                // The lock event is logged before StopSession, while the session may still be
                // running.
                _telemetryService.LogEvent(new ScreenLockEvent());
                if (isSessionRunning)
                {
                    _telemetryService.StopSession(_appRunTelemetrySession);
                }
                break;
            case SessionSwitchReason.SessionUnlock:
                _logger.Information("OnWindowsSessionSwitched() Restarting Audio Pipeline");
                if(!isSessionRunning)
                {
                    // Starting the session first means the unlock event below is logged after the
                    // session has been restarted.
                    _telemetryService.StartSession("Screen Unlocked", null);
                }
                _telemetryService.LogEvent(new ScreenUnlockEvent());
                // The message carries the unlock reason so subscribers can react to the return to
                // the desktop.
                _messenger.Send(new WindowsSessionStateChangedMessage(SessionSwitchReason.SessionUnlock));
                break;
        }
    }
}
