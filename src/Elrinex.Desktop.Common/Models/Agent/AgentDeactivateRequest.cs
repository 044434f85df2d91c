/*
 * Holds the login id and machine name for a deactivation; Clear empties only the login id.
 */
namespace Elrinex.Desktop.Common.Models.Agent
{
    public class AgentDeactivateRequest
    {
        public string LoginId { get; set; } = string.Empty;

        public string MachineName { get; set; } = string.Empty;

        public void Clear()
        {
            LoginId = string.Empty;
        }
    }
}
