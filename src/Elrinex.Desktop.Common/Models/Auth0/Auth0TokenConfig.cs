namespace Elrinex.Desktop.Common.Models.Auth0;

/// <summary>
/// Identity-provider tokens kept in the user context (<see cref="Services.ContextType.Auth0TokenConfig"/>);
/// the app only checks whether they are present.
/// </summary>
public class Auth0TokenConfig
{
}
