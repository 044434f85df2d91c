/*
 * Sends desktop-app telemetry to Application Insights and mirrors events and exceptions to a
 * feedback service. The constructor initializes the shared client, stamps device, version and
 * placeholder agent properties onto its context, and starts an app-wide request operation.
 * ShutdownAsync later flushes, stops and disposes that operation. Logging calls are ignored until
 * StartSession sets IsSessionRunning, and StopSession clears the flag again. Each Log method turns
 * a payload object into a telemetry item named after its type and copies the payload's public
 * properties onto it. The authentication methods later overwrite the user and agent fields on the
 * shared context.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Elrinex.Desktop.Common.Models;
using Serilog;

namespace Elrinex.Desktop.Common.Services.Impl
{
    public class AppInsightsTelemetryService : ITelemetryService
    {
        private readonly TelemetryClient? _appInsightsClient;
        private readonly ITelemetryFeedbackService _telemetryFeedbackService;
        private readonly IOperationHolder<RequestTelemetry>? _requestTelemetry;
        private readonly ILogger? _logger;
        private readonly IUserContextService? _context;

        private bool _isSessionRunning;
        public bool IsSessionRunning { get => _isSessionRunning; set => _isSessionRunning = value; }
        /// <summary>
        /// If any step throws, only a log entry is written. Fields assigned before the failure keep
        /// their values, so the client can exist without the app-wide operation, and in that case
        /// ShutdownAsync does nothing.
        /// </summary>
        public AppInsightsTelemetryService(ITelemetrySettings telemetrySettings, ILogger logger, IMachineInfoService machineInfoService, ITelemetryFeedbackService telemetryFeedbackService, IUserContextService context, ICommonSettings commonSettings)
        {
            _telemetryFeedbackService = telemetryFeedbackService;
            // Registered before the try, so the feedback service is linked even when client setup
            // fails.
            _telemetryFeedbackService.SetTelemetryService(this);
            try
            {
                _logger = logger;
                _context = context;
                string appVersion = machineInfoService.AppVersion;

                AppInsightsTelemetryClient.Initialize(telemetrySettings);
                _appInsightsClient = AppInsightsTelemetryClient.Instance;
                _appInsightsClient.Context.Component.Version = appVersion;
                _appInsightsClient.Context.Device.OperatingSystem = machineInfoService.OperatingSystemName;
                _appInsightsClient.Context.Device.OemName = machineInfoService.DeviceName;
                _appInsightsClient.Context.Device.Model = machineInfoService.MachineName;
                // User ids start empty and are filled in by the authentication methods.
                _appInsightsClient.Context.User.Id = string.Empty;
                _appInsightsClient.Context.User.AuthenticatedUserId = string.Empty;

                _appInsightsClient.Context.GlobalProperties.Add("MacAddress", machineInfoService.NetworkMacAddress);
                _appInsightsClient.Context.GlobalProperties.Add("MachineName", machineInfoService.DeviceName);
                _appInsightsClient.Context.GlobalProperties.Add("AppVersion", appVersion);
                _appInsightsClient.Context.GlobalProperties.Add("AppEnvironment", telemetrySettings.ProductEnvironment.ToString().ToLowerInvariant());
                _appInsightsClient.Context.GlobalProperties.Add("UserDomainName", machineInfoService.UserDomainName);
                _appInsightsClient.Context.GlobalProperties.Add("AppGeneration", "V3");
                // The agent team and workspace placeholders start empty. The authentication
                // methods overwrite them through the indexer.
                _appInsightsClient.Context.GlobalProperties.Add("AgentTeamId", string.Empty);
                _appInsightsClient.Context.GlobalProperties.Add("AgentWorkspaceKey", string.Empty);
                _appInsightsClient.Context.GlobalProperties.Add("ProductType", commonSettings.ProductType.ToString());
                // Looks up an installer id in the local-machine registry under the product name.
                // The value may be null.
                _appInsightsClient.Context.GlobalProperties.Add("InstallerId", GetInstallerIDFromRegistryEntry("InstallerId", commonSettings.ProductName));

                // Starts the app-lifetime request operation, named after the version, which
                // ShutdownAsync stops.
                _requestTelemetry = _appInsightsClient.StartOperation<RequestTelemetry>(appVersion ?? "");
                _requestTelemetry.Telemetry.Start();
            }
            catch
            {
                logger.Error("AppInsightsTelemetryService() Could not initialize app insights client");
            }
        }

        /// <summary>
        /// Uses the indexer, so an existing key is overwritten rather than rejected.
        /// </summary>
        public void SetGlobalProperty(string key, string value)
        {
            if (_appInsightsClient is not null)
                _appInsightsClient.Context.GlobalProperties[key] = value;
            else
                _logger?.Error("AppInsightsTelemetryService.SetGlobalProperty() TelemetryClient has not been initialized");
        }

        /// <summary>
        /// Takes an already-built unique id and, unlike SetAuthenticatedAgentProperties, does not
        /// update the user context.
        /// </summary>
        public void SetPostAuthenticatedProperties(string elrinexUniqueId, string workspaceKey, int agentId, int teamId)
        {
            if (_appInsightsClient is not null)
            {
                _appInsightsClient.Context.User.Id = elrinexUniqueId;
                _appInsightsClient.Context.User.AuthenticatedUserId = agentId.ToString();
                _appInsightsClient.Context.GlobalProperties["AgentTeamId"] = teamId.ToString();
                _appInsightsClient.Context.GlobalProperties["AgentWorkspaceKey"] = workspaceKey;
            }
            else
                _logger?.Error("AppInsightsTelemetryService.SetPostAuthenticatedProperties() TelemetryClient has not been initialized");
        }

        public void SetAuthenticatedAgentProperties(string loginId, string workspaceKey, int agentId, int teamId, string auth0UserId)
        {
            if (_appInsightsClient is not null)
            {
                // Example: workspace "WS1" and login "User7" give "elrinex.ws1.user7".
                string elrinexUniqueId = $"elrinex.{workspaceKey}.{loginId}".ToLowerInvariant();

                // Shares the id with the user context without persisting it.
                _context?.UpdateContext(ContextType.ElrinexUniqueId, elrinexUniqueId, persistContext: false);
                _appInsightsClient.Context.User.Id = elrinexUniqueId;
                _appInsightsClient.Context.User.AuthenticatedUserId = agentId.ToString();
                _appInsightsClient.Context.GlobalProperties["AgentTeamId"] = teamId.ToString();
                _appInsightsClient.Context.GlobalProperties["AgentWorkspaceKey"] = workspaceKey;

                // A null or empty id leaves any earlier Auth0 value in place.
                // ClearAuth0IdOnAgentDeactivatedOrSSOFailed is what blanks it.
                if (!string.IsNullOrEmpty(auth0UserId))
                    _appInsightsClient.Context.GlobalProperties["Auth0AuthenticatedUserId"] = auth0UserId;
            }
            else
                _logger?.Error("AppInsightsTelemetryService.SetAuthenticatedAgentProperties() TelemetryClient has not been initialized");
        }

        /// <summary>
        /// Does nothing unless both the client and the app-wide operation were created in the
        /// constructor.
        /// </summary>
        public async Task ShutdownAsync()
        {
            if (_appInsightsClient is not null && _requestTelemetry is not null)
            {
                // Flushes first, because the configuration disposed at the end owns the channel
                // holding buffered items.
                await FlushTelemetryAsync();

                try
                {
                    _requestTelemetry.Telemetry.Stop();
                    _appInsightsClient.StopOperation(_requestTelemetry);
                }
                catch
                {
                    _logger?.Error("AppInsightsTelemetryService.ShutdownAsync() Could not stop telemetry operation");
                }

                // These disposals run even when stopping the operation failed.
                _requestTelemetry.Dispose();
                _appInsightsClient.TelemetryConfiguration.Dispose();
            }
        }

        public async Task FlushTelemetryAsync()
        {
            if (_appInsightsClient is not null)
            {
                try
                {
                    // The flush is not cancelled from here, and any failure is only logged.
                    await _appInsightsClient.FlushAsync(System.Threading.CancellationToken.None);
                }
                catch
                {
                    _logger?.Error("AppInsightsTelemetryService.FlushTelemetryAsync() Failed to flush telemetry");
                }
            }
        }

        /// <summary>
        /// Each call makes a new GUID session id and writes it onto the shared client context, so
        /// items logged afterwards carry the latest session's id.
        /// </summary>
        public ITelemetrySession StartSession(string name, IDictionary<string, string>? properties = null)
        {
            if (_appInsightsClient is null)
            {
                // Return a dummy session object if TelemetryClient is not initialized
                return new NullTelemetrySession();
            }

            string sessionId = System.Guid.NewGuid().ToString();
            _logger?.Information($"AppInsightsTelemetryService.StartSession() SessionID: {sessionId}");
            if (_appInsightsClient is not null)
                _appInsightsClient.Context.Session.Id = sessionId;

            RequestTelemetry telemetryEvent = new() { Name = name };
            telemetryEvent.Context.Session.Id = sessionId;
            if (properties is not null)
            {
                foreach (KeyValuePair<string, string> property in properties)
                {
                    telemetryEvent.Properties.Add(property.Key, property.Value);
                }
            }

            // This is a single flag, not a count. Starting a second session keeps logging on, and
            // stopping either session turns it off for both.
            IsSessionRunning = true;
            return new AppInsightsTelemetrySession(_appInsightsClient.StartOperation(telemetryEvent));
        }

        /// <summary>
        /// Sessions of any other type, including the null session, are ignored and leave
        /// IsSessionRunning unchanged.
        /// </summary>
        public void StopSession(ITelemetrySession telemetrySession)
        {
            if (telemetrySession is not AppInsightsTelemetrySession aiTelemetrySessionRequest)
                return;

            _appInsightsClient?.StopOperation(aiTelemetrySessionRequest.RequestTelemetry);
            IsSessionRunning = false;
        }

        /// <summary>
        /// Drops the payload unless the client exists and a session is running. The event is
        /// tracked first and then handed to the feedback service.
        /// </summary>
        public void LogEvent<T>(T payload) where T : class
        {
            if (_appInsightsClient == null || !_isSessionRunning)
                return;

            // Additional logic to customize the data that is sent to App insights for each telemetry data point
            if (CreateTelemetry(payload, Models.Telemetry.TelemetryType.Event) is EventTelemetry telemetryEvent)
            {
                _appInsightsClient.TrackEvent(telemetryEvent);
                _telemetryFeedbackService.TrackEvent(payload, telemetryEvent);
            }
        }

        public void LogExceptionEvent<T>(T payload, System.Exception exception, bool isUnhandled = false, string handledAt = "") where T : class
        {
            if (_appInsightsClient == null || !_isSessionRunning)
                return;

            // Uses the declared type T, not the payload's runtime type.
            var payloadName = typeof(T).Name;

            // A null exception is replaced with one whose message is the type name, so the message
            // fields below still get a value.
            if (exception is null)
                exception = new System.Exception(payloadName);

            // Additional logic to customize the data that is sent to App insights for each telemetry data point
            if (CreateTelemetry(payload, Models.Telemetry.TelemetryType.Exception, exception) is ExceptionTelemetry telemetryEvent)
            {
                telemetryEvent.Message = exception.Message;
                // Unhandled exceptions are reported as Critical, all others as Error.
                telemetryEvent.SeverityLevel = isUnhandled ? SeverityLevel.Critical : SeverityLevel.Error;
                // These keys are added after CreateTelemetry copied the payload's properties into
                // the same dictionary. Add throws if the payload already supplied a property with
                // one of these names.
                telemetryEvent.Context.GlobalProperties.Add("Name", payloadName);
                telemetryEvent.Context.GlobalProperties.Add("exceptionBaseMessage", exception.GetBaseException().Message);
                telemetryEvent.Context.GlobalProperties.Add("exceptionSource", exception.Source);
                telemetryEvent.Context.GlobalProperties.Add("exceptionTrace", exception.StackTrace);
                telemetryEvent.Context.GlobalProperties.Add("exceptionType", exception.GetType().ToString());
                telemetryEvent.Context.GlobalProperties.Add("isUnhandled", isUnhandled.ToString());
                telemetryEvent.Context.GlobalProperties.Add("handledAt", handledAt);

                var innerException = exception.InnerException;
                if (innerException is not null)
                {
                    telemetryEvent.Context.GlobalProperties.Add("innerExceptionMessage", innerException.Message);
                    telemetryEvent.Context.GlobalProperties.Add("innerExceptionSource", innerException.Source);
                    telemetryEvent.Context.GlobalProperties.Add("innerExceptionTrace", innerException.StackTrace);
                }

                _appInsightsClient.TrackException(telemetryEvent);
                _telemetryFeedbackService.TrackException(payload, telemetryEvent);
            }
        }

        /// <summary>
        /// Unlike events and exceptions, traces, dependencies and operations are not passed to the
        /// feedback service.
        /// </summary>
        public void LogTrace<T>(T payload) where T : class
        {
            if (_appInsightsClient == null || !_isSessionRunning)
                return;

            // Additional logic to customize the data that is sent to App insights for each telemetry data point
            if (CreateTelemetry(payload, Models.Telemetry.TelemetryType.Trace) is TraceTelemetry telemetryEvent)
            {
                _appInsightsClient.TrackTrace(telemetryEvent);
            }
        }

        public void LogDependency<T>(T payload, string type, string target, System.TimeSpan duration, bool success) where T : class
        {
            if (_appInsightsClient == null || !_isSessionRunning)
                return;

            // Type, target, duration and success come from the arguments, not from the payload.
            if (CreateTelemetry(payload, Models.Telemetry.TelemetryType.Dependency) is DependencyTelemetry telemetryEvent)
            {
                telemetryEvent.Type = type;
                telemetryEvent.Success = success;
                telemetryEvent.Target = target;
                telemetryEvent.Duration = duration;
                _appInsightsClient.TrackDependency(telemetryEvent);
            }
        }

        public void LogOperation<T>(T payload) where T : class
        {
            if (_appInsightsClient == null || !_isSessionRunning)
                return;

            // For Operation, CreateTelemetry builds a RequestTelemetry, which is an
            // OperationTelemetry, so this match succeeds.
            if (CreateTelemetry(payload, Models.Telemetry.TelemetryType.Operation) is OperationTelemetry operationTelemetry)
            {
                _appInsightsClient.Track(operationTelemetry);
            }
        }

        public void ClearAuth0IdOnAgentDeactivatedOrSSOFailed()
        {
            if (_appInsightsClient is not null)
            {
                // Set to empty rather than removed, so the key stays on later items with a blank
                // value.
                _appInsightsClient.Context.GlobalProperties["Auth0AuthenticatedUserId"] = string.Empty;
                _logger?.Information("AppInsightsTelemetryService.ClearAuth0IdOnAgentDeactivated() Cleared last SSO user's ID from context successfully");
            }
            else
                _logger?.Error("AppInsightsTelemetryService.ClearAuth0IdOnAgentDeactivated() _appInsightsClient is null");
        }

        /// <summary>
        /// Chooses the item type from telemetryType and names the item after T. It then copies
        /// every public property of the payload's runtime type, as a string, into the item
        /// context's GlobalProperties. For example, a payload with Count = 3 and Note = null yields
        /// Count "3" and Note null. A type value with no matching case returns null, and the
        /// callers' type checks skip it.
        /// </summary>
        private static ITelemetry? CreateTelemetry<T>(T eventPayload, Models.Telemetry.TelemetryType telemetryType, System.Exception? exception = null) where T : class
        {
            ITelemetry? telemetryEvent = null;
            switch (telemetryType)
            {
                case Models.Telemetry.TelemetryType.Exception:
                    telemetryEvent = new ExceptionTelemetry(exception);
                    break;
                case Models.Telemetry.TelemetryType.Event:
                    telemetryEvent = new EventTelemetry(typeof(T).Name);
                    break;
                case Models.Telemetry.TelemetryType.Trace:
                    telemetryEvent = new TraceTelemetry(typeof(T).Name);
                    break;
                case Models.Telemetry.TelemetryType.Dependency:
                    telemetryEvent = new DependencyTelemetry { Name = typeof(T).Name };
                    break;
                case Models.Telemetry.TelemetryType.Operation:
                    telemetryEvent = new RequestTelemetry { Name = typeof(T).Name };
                    break;
            }
            // Because the runtime type is used, properties of a derived payload are copied even
            // when T is a base type.
            var payloadType = eventPayload.GetType();
            
            if (telemetryEvent is not null)
            {
                foreach (var property in payloadType.GetProperties())
                {
                    telemetryEvent.Context.GlobalProperties.Add(property.Name, property.GetValue(eventPayload)?.ToString());
                }
            }
            return telemetryEvent;
        }

        private static string? GetInstallerIDFromRegistryEntry(string settingName, string productName)
        {
            return RegSettings.GetHklmValue(string.Empty, settingName, productName);
        }
    }

    /// <summary>
    /// Wraps the operation that StartSession starts so that StopSession can end it later.
    /// </summary>
    public class AppInsightsTelemetrySession : ITelemetrySession
    {
        public AppInsightsTelemetrySession() { }

        public AppInsightsTelemetrySession(IOperationHolder<RequestTelemetry>? requestTelemetry)
        {
            RequestTelemetry = requestTelemetry;
        }

        public IOperationHolder<RequestTelemetry>? RequestTelemetry { get; }
    }
}
