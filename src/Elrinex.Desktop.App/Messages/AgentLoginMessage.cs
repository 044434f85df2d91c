/*
 * Immutable positional record bundling an agent's login details: identifiers, system user and
 * domain, and the auto-login and cached flags.
 */
using Elrinex.Desktop.Common.Models.Agent;

namespace Elrinex.Desktop.App.Messages
{
    public sealed record AgentLoginMessage(AgentInfo Agent, string ElrinexUniqueId, string WorkspaceKey, bool IsAutoLogin, string SysUsername, string SysDomainname, string Auth0UserId, bool IsCached);
}
