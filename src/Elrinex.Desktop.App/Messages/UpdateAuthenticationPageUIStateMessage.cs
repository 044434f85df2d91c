using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.App.Messages;

/// <summary>
/// Event, used to update authentication page UI.
/// </summary>
/// <param name="ActivationMechanism">Identifier that describes what method was used to activate application.</param>
/// <param name="IsFallbackFromSingleSignOn">Value that determines whether Fallback to email activation from SSO is happened.</param>
public sealed record UpdateAuthenticationPageUIStateMessage(
    ActivationMechanism ActivationMechanism,
    bool IsFallbackFromSingleSignOn);
