/*
 * Holds the login id and workspace key for a reactivation request; Clear empties both.
 */
namespace Elrinex.Desktop.Common.Models.Agent
{
    public class AgentReactivateRequest
    {
        public string LoginId { get; set; } = string.Empty;

        public string WorkspaceKey { get; set; } = string.Empty;

        public void Clear()
        {
            LoginId = string.Empty;
            WorkspaceKey = string.Empty;
        }
    }
}
