using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.Auth0;
using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.Common.Models.UserContext;

/// <summary>
/// Per-user context kept (encrypted) in the credential manager. <see cref="IUserContextService.UpdateContext{T}"/>
/// sets the property named by its <see cref="ContextType"/> key.
/// </summary>
public class UserContext
{
    /// <summary>
    /// No ContextType key names this property, so UpdateContext cannot set it.
    /// </summary>
    public ProductEnvironment ProductEnvironment { get; set; }

    public AgentInfo? Agent { get; set; }

    public AgentTokenConfig? AgentTokenConfig { get; set; }

    public Auth0TokenConfig? Auth0TokenConfig { get; set; }

    /// <summary>
    /// Defaults to Unknown, the zero value, when nothing has been stored.
    /// </summary>
    public ActivationMechanism ActivationMechanism { get; set; }

    public string? ElrinexUniqueId { get; set; }

    public string? LoginId { get; set; }

    public string? ProviderConnectionString { get; set; }

    public string? WorkspaceKey { get; set; }

    /// <summary>
    /// The agent whose synthesis preference was last changed.
    /// </summary>
    public AgentInfo? SynthesisState { get; set; }

    /// <summary>
    /// These two flags read false when the context has never stored them.
    /// </summary>
    public bool SynthesisToggleAbilityState { get; set; }

    public bool IncomingSynthesisAbilityState { get; set; }
}
