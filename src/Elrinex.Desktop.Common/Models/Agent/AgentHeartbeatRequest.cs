/*
 * Holds what a heartbeat sends: login id, workspace key, machine name, app version, and whether a
 * call is active and in which process.
 */
namespace Elrinex.Desktop.Common.Models.Agent
{
    public class AgentHeartbeatRequest
    {
        public string LoginId { get; set; } = string.Empty;

        public string WorkspaceKey { get; set; } = string.Empty;

        public string MachineName { get; set; } = string.Empty;

        public string AppVersion { get; set; } = string.Empty;

        public bool IsOnCall { get; set; }

        public string OnCallProcessName { get; set; } = string.Empty;

        /// <summary>
        /// The machine name and app version survive this reset; every other field returns to its
        /// default.
        /// </summary>
        public void Clear()
        {
            LoginId = string.Empty;
            WorkspaceKey = string.Empty;
            OnCallProcessName = string.Empty;
            IsOnCall = false;
        }
    }
}
