/*
 * Request body for automatic agent authentication; its four strings start empty rather than null.
 */
namespace Elrinex.Desktop.Common.Models.Agent
{
    public class AgentAutoAuthenticateRequest
    {
        public string LoginId { get; set; } = string.Empty;

        public string WorkspaceKey { get; set; } = string.Empty;

        public string MachineName { get; set; } = string.Empty;

        public string AppVersion { get; set; } = string.Empty;
    }
}
