/*
 * Holds the login id, workspace key and machine name for a logged-in check.
 */
namespace Elrinex.Desktop.Common.Models.Agent
{
    public class IsAgentLoggedInRequest
    {
        public string LoginId {get;set;} = string.Empty;

        public string WorkspaceKey {get;set;} = string.Empty;

        public string MachineName {get;set;} = string.Empty;
    }
}
