/*
 * Implements ITelemetryService so that nothing is recorded or sent: logging and property calls do
 * nothing, async calls return already completed tasks, and sessions are empty objects.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Elrinex.Desktop.Common.Services.Impl
{
    [SuppressMessage("ReSharper", "ParameterOnlyUsedForPreconditionCheck.Global")]
    public class NullTelemetryService : ITelemetryService
    {
        /// <summary>
        /// This always reads false, and any value assigned is discarded.
        /// </summary>
        public bool IsSessionRunning
        {
            get => false;
            set { }
        }

        /// <summary>
        /// Completes synchronously, since nothing is buffered to flush.
        /// </summary>
        public Task FlushTelemetryAsync()
        {
            return Task.CompletedTask;
        }

        public void LogDependency<T>(T payload, string type, string target, System.TimeSpan duration, bool success)
            where T : class
        {
        }

        public void LogEvent<T>(T payload) where T : class {  }

        public void LogExceptionEvent<T>(T payload, System.Exception exception, bool isUnhandled = false, string handledAt = "") where T : class { }

        public void LogOperation<T>(T payload) where T : class  {  }

        public void LogTrace<T>(T payload) where T : class {  }

        public void SetGlobalProperty(string key, string value) {  }

        public void SetPostAuthenticatedProperties(string elrinexUniqueId, string workspaceKey, int agentId, int teamId)
        {
        }

        public void SetAuthenticatedAgentProperties(string loginId, string workspaceKey, int agentId, int teamId, string auth0UserId)
        {
        }

        public Task ShutdownAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns a fresh empty session on every call and never null, so callers can hand it to
        /// StopSession, which ignores it. The name and properties are unused.
        /// </summary>
        public ITelemetrySession StartSession(string name, IDictionary<string, string> properties = null)
        {
            return new NullTelemetrySession();
        }

        public void StopSession(ITelemetrySession telemetrySession)
        {
        }

        public void ClearAuth0IdOnAgentDeactivatedOrSSOFailed()
        {
        }
    }

    /// <summary>
    /// Declares no members of its own.
    /// </summary>
    internal class NullTelemetrySession : ITelemetrySession
    {
    }
}
