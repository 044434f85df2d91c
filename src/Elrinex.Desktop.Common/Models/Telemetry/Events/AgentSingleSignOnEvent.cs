/*
 * Immutable record of a sign-on's user identity, user type, team name and workspace key.
 */
using Elrinex.Desktop.Common.Models.Authorization;

namespace Elrinex.Desktop.Common.Models.Telemetry.Events
{
    public sealed record AgentSingleSignOnEvent(string Auth0UserId, string Email, string UserId, Auth0UserType ElrinexUserType, string TeamName, string WorkspaceKey)
    {
    }
}
