/*
 * Telemetry contract for logging events, exceptions, dependencies, traces and operations, each
 * with a class-typed payload. It holds global and agent identity properties, set through separate
 * authenticated and post-authenticated calls. It tracks named sessions: StartSession returns an
 * ITelemetrySession that is later passed to StopSession.
 */
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Elrinex.Desktop.Common.Services
{
    public interface ITelemetryService
    {
        bool IsSessionRunning { get; set; }
        void SetGlobalProperty(string key, string value);
        void SetAuthenticatedAgentProperties(string loginId, string workspaceKey, int agentId, int teamId, string auth0UserId);
        void SetPostAuthenticatedProperties(string elrinexUniqueId, string workspaceKey, int agentId, int teamId);
        void LogEvent<T>(T payload) where T : class;
        /// <summary>
        /// isUnhandled defaults to false and handledAt defaults to an empty string, so callers that
        /// log handled exceptions may omit both.
        /// </summary>
        void LogExceptionEvent<T>(T payload, Exception exception, bool isUnhandled = false, string handledAt = "") where T : class;
        void LogDependency<T>(T payload, string type, string target, TimeSpan duration, bool success) where T : class;
        void LogTrace<T>(T payload) where T : class;
        void LogOperation<T>(T payload) where T: class;

        ITelemetrySession StartSession(string name, IDictionary<string, string> properties = null);
        void StopSession(ITelemetrySession telemetrySession);
        void ClearAuth0IdOnAgentDeactivatedOrSSOFailed();
        Task ShutdownAsync();
        Task FlushTelemetryAsync();
    }
}
