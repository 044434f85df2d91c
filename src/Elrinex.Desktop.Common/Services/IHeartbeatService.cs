using Elrinex.Desktop.Common.Models.Agent;
using System;

namespace Elrinex.Desktop.Common.Services
{
    /// <summary>
    /// Heartbeat service that logs information about the current state of the application.
    /// </summary>
    public interface IHeartbeatService : IDisposable
    {
        /// <summary>
        /// Needs the current agent and workspace key; being IDisposable, owners must dispose it.
        /// </summary>
        void Initialize(AgentInfo currentAgent, string workspaceKey);
        void ClearHeartbeat();
        void SetCallTrackingInformation(bool isOnCall, string processName);
    }
}
