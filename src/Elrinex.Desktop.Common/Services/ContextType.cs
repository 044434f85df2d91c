namespace Elrinex.Desktop.Common.Services
{
    /// <summary>
    /// Key of <see cref="IUserContextService.UpdateContext{T}"/>; each member names the
    /// <see cref="Models.UserContext.UserContext"/> property it sets.
    /// </summary>
    public enum ContextType
    {
        /// <summary>
        /// Matched to UserContext properties by name, so renaming a member or its property breaks
        /// updates; keep both in step.
        /// </summary>
        Agent,
        AgentTokenConfig,
        Auth0TokenConfig,
        ActivationMechanism,
        ElrinexUniqueId,
        LoginId,
        ProviderConnectionString,
        WorkspaceKey,
        SynthesisState,
        SynthesisToggleAbilityState,
        IncomingSynthesisAbilityState
    }
}
