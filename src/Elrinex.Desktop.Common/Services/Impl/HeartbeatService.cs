#pragma warning disable S3925

using CommunityToolkit.Mvvm.Messaging;
using System.Text.Json;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models.Agent;

namespace Elrinex.Desktop.Common.Services.Impl;

/// <summary>
/// A service that handles sending heartbeat information to the backend.
/// </summary>
public class HeartbeatService : IHeartbeatService, IDisposable
{
    private readonly IAgentService _agentService;
    private readonly Serilog.ILogger _logger;
    private readonly IMessenger _messenger;
    private readonly IDispatcher _dispatcher;
    private readonly DispatchTimer _heartbeatTimer;
    private readonly string _appVersion;
    private readonly string _machineName;

    private DateTime _lastSuccessfulHeartbeatTimestamp;

    private string _workspaceKey = string.Empty;
    private AgentHeartbeatRequest _heartbeatRequest;

    // Save these properties separately to change them.
    private AgentInfo _currentAgent;

    public HeartbeatService(IAgentService agentService, Serilog.ILogger logger,
        ICommonSettings commonSettings, IMessenger messenger, IMachineInfoService machineInfoService,
        IDispatcher dispatcher)
    {
        _agentService = agentService;
        _logger = logger;
        _messenger = messenger;
        _appVersion = machineInfoService.AppVersion;
        _machineName = machineInfoService.MachineName;
        _dispatcher = dispatcher;
        _lastSuccessfulHeartbeatTimestamp = DateTime.UtcNow;
        // The interval comes from settings in minutes, so a value of 5 gives one heartbeat every
        // five minutes.
        _heartbeatTimer = new DispatchTimer(TimeSpan.FromMinutes(commonSettings.FireHeartbeatDurationMinutes), HeartbeatTimer_Tick);
    }

    /// <inheritdoc />
    public void Initialize(AgentInfo currentAgent, string workspaceKey)
    {
        _logger.Information("HearbeatService.Initialize() User: " + currentAgent.LoginId + " at workspace " + workspaceKey);
        _currentAgent = currentAgent;
        _workspaceKey = workspaceKey;
        // Resetting the timestamp keeps a new session from inheriting the no-contact time of an
        // earlier one.
        _lastSuccessfulHeartbeatTimestamp = DateTime.UtcNow;
        _heartbeatRequest = new AgentHeartbeatRequest
        {
            LoginId = _currentAgent.LoginId,
            WorkspaceKey = _workspaceKey,
            AppVersion = _appVersion,
            MachineName = _machineName
        };
        RestartHeartbeatTimer();
    }

    /// <inheritdoc />
    public void ClearHeartbeat()
    {
        _heartbeatTimer?.Stop();
        _heartbeatRequest?.Clear();
        // With no current agent, later ticks submit nothing until Initialize is called again.
        _currentAgent = null;
    }

    /// <inheritdoc />
    public void SetCallTrackingInformation(bool isOnCall, string processName)
    {
        // Calls made before Initialize are dropped rather than stored.
        if (_heartbeatRequest != null)
        {
            _heartbeatRequest.IsOnCall = isOnCall;
            _heartbeatRequest.OnCallProcessName = processName;
        }
    }

    /// <summary>
    /// Handler for the hearbeat timer's OnTick event.
    /// </summary>
    private void HeartbeatTimer_Tick(object sender, EventArgs e)
    {
        SubmitHeartbeat();
        // The timer is restarted after every tick, so each interval counts from the end of the
        // previous tick.
        RestartHeartbeatTimer();
    }

    private void RestartHeartbeatTimer()
    {
        _heartbeatTimer?.Stop();
        _heartbeatTimer?.Start();
    }

    /// <summary>
    /// Submits hearbeat data and handle related response behaviors:
    ///     - Auto logging off if is is disabled
    ///     - Auto logging off if the session has expired
    ///     - Auto logging off if the backend could not be reached for a long time
    /// Failed heartbeat requests are ignored.
    /// </summary>
    private void SubmitHeartbeat()
    {
        _logger.Information("HeartbeatService.SubmitHeartbeat()");
        if (_heartbeatRequest != null && _currentAgent != null)
        {
            // The tick returns at once without waiting for the response. The request reads
            // _currentAgent and _heartbeatRequest when it runs, not when the tick fired.
            Task.Run(async () =>
            {
                try
                {
                    var response = await _agentService.HeartbeatAsync(_currentAgent.AgentId, _heartbeatRequest);
                    if (response is null)
                    {
                        _logger.Warning($"{nameof(HeartbeatService)}.SubmitHeartbeatAsync() null response, skipping disabling user");
                    }
                    else
                    {
                        // Check whether the agent has been disabled
                        // If it is, invoke the event
                        if (response.IsDisabled)
                        {
                            _logger.Warning($"{nameof(HeartbeatService)}.SubmitHeartbeatAsync() user is disabled, signing out...");
                            // Queued on the dispatcher rather than sent here, so receivers run on
                            // the dispatcher's thread. A single response can queue both this
                            // message and the session-expired one.
                            _dispatcher.BeginInvoke(
                                () => _messenger.Send(new AgentLoginExpiredMessage(ExpiryReason.Disabled)),
                                Array.Empty<object>());
                        }

                        // Check whether to reauth the user,
                        // Log out the user and raise the appropriate event.
                        if (response.ActionResult == true)
                        {
                            _dispatcher.BeginInvoke(
                               () => _messenger.Send(new AgentLoginExpiredMessage(ExpiryReason.SessionExpired)),
                               Array.Empty<object>());
                        }

                        // Any non-null response counts as contact with the backend, even one that
                        // reports the agent disabled or the session expired.
                        _lastSuccessfulHeartbeatTimestamp = DateTime.UtcNow;

                        if (response.AppConfig != _currentAgent.AppConfig)
                        {
                            _currentAgent.AppConfig = response.AppConfig;
                            _logger.Debug("App Config :" + System.Text.Json.JsonSerializer.Serialize(_currentAgent.AppConfig));
                            // This message is sent from the background task directly, unlike the
                            // expiry messages, which go through the dispatcher.
                            _messenger.Send(new AppConfigChangedMessage(_currentAgent.AppConfig));
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"{nameof(HeartbeatService)}.SubmitHeartbeatAsync() {ex.Message}, skipping disabling user");
                }

                // If the time since the agent's last successful heartbeat has passed the safe threshold
                var forceLogoutThreshold = _lastSuccessfulHeartbeatTimestamp.AddDays(10);
                // This check runs after the try/catch, so it also fires when the request threw or
                // returned null. Those cases never move the timestamp, so with the last success at
                // day 0 the agent is logged out on the first heartbeat after day 10.
                if (forceLogoutThreshold < DateTime.UtcNow)
                {
                    _logger.Warning($"{nameof(HeartbeatService)}.SubmitHeartbeatAsync() not able to contact backend for long time, disabling user");
                    _dispatcher.BeginInvoke(
                        () => _messenger.Send(new AgentLoginExpiredMessage(ExpiryReason.TimeOut)),
                        Array.Empty<object>());
                }
            });
        }
    }

    #region Disposal

    private bool _disposed;

    /// <summary>
    /// Disposes the heartbeat service.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        // Repeated calls do nothing after the first.
        if (!_disposed)
        {
            if (disposing)
            {
                _heartbeatTimer?.Dispose();
            }

            _disposed = true;
        }
    }

    /// <summary>
    /// Disposes the heartbeat service.
    /// </summary>
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    #endregion Disposal
}
