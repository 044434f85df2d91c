/*
 * Declares the backend agent API calls. Seven of the nine return a nullable AgentStatus, so
 * callers must handle null. Calls that act on one agent take its id beside the request.
 */
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.Compatibility.Reports;
using System.Threading.Tasks;

namespace Elrinex.Desktop.Common.Services
{
    /// <summary>
    /// Calls of the backend agent API.
    /// </summary>
    public interface IAgentService
    {
        /// <summary>
        /// Returns its own response type rather than AgentStatus, and may return null.
        /// </summary>
        Task<IsAgentLoggedInResponse?> IsAgentActivatedAsync(IsAgentLoggedInRequest request);
        Task<AgentStatus?> AutoActivateAsync(int agentId, AgentAutoAuthenticateRequest request);
        Task<AgentStatus?> ActivateKeyAsync(AgentActivateRequest request);
        Task<AgentStatus?> ReactivateTokensAsync(AgentReactivateRequest request);
        Task<AgentStatus?> DeactivateAsync(int agentId, AgentDeactivateRequest request);
        Task<AgentStatus?> UpdatePreferencesAsync(int agentId, AgentPreferencesUpdateRequest request);
        Task<AgentStatus?> HeartbeatAsync(int agentId, AgentHeartbeatRequest request);
        /// <summary>
        /// Sends the whole OverallCompatibilityReport instead of a request model.
        /// </summary>
        Task<AgentStatus?> UpdateCompatibilityReportAsync(int agentId, OverallCompatibilityReport report);
        /// <summary>
        /// The only call with no argument and no result value.
        /// </summary>
        Task ValidateOrRequestNewAuthorizationTokens();
    }
}
