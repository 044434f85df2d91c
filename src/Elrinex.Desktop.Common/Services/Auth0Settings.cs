using Elrinex.Desktop.Common.Models.Authorization;

namespace Elrinex.Desktop.Common.Services;

/// <summary>
/// Auth0 tenant per environment and the sign-in callback protocol per product.
/// The tenant (domain, client id) is supplied by the maker's build: the hosts follow the code's <c>.example</c>
/// convention (see <c>CommonSettings.ApiUrl</c>) and the client id is left empty.
/// </summary>
public static class Auth0Settings
{
    /// <summary>
    /// offline_access is the scope that requests a refresh token alongside the ID token.
    /// </summary>
    private const string Auth0Scope = "openid profile email offline_access";

    /// <summary>
    /// Dev and Pr share one tenant, and any environment not named here falls to the last domain, so
    /// a new environment must be added to get its own.
    /// </summary>
    public static Auth0EnvironmentConfig GetAuth0Config(ProductEnvironment environment) =>
        new()
        {
            Auth0Domain = environment switch
            {
                ProductEnvironment.Dev or ProductEnvironment.Pr => "https://auth-dev.portal.example",
                ProductEnvironment.Staging => "https://auth-staging.portal.example",
                ProductEnvironment.Uat => "https://auth-uat.portal.example",
                _ => "https://auth.portal.example"
            },
            Auth0ClientId = string.Empty,
            Auth0Scope = Auth0Scope
        };

    /// <summary>
    /// The OIDC redirect URI: the browser hands it to the app registered for the callback protocol.
    /// </summary>
    public static string GetAuth0RedirectScheme(ProductType productType)
    {
        var scheme = GetAuth0CallbackScheme(productType);
        return string.IsNullOrEmpty(scheme) ? string.Empty : $"{scheme}://callback";
    }

    /// <summary>
    /// The URL protocol the sign-in callback arrives on (registered by <see cref="RegistryHelper"/>);
    /// empty for a product without single sign-on.
    /// </summary>
    public static string GetAuth0CallbackScheme(ProductType productType) =>
        productType switch
        {
            ProductType.AT => "sanasat",
            ProductType.NC => "sanasnc",
            _ => string.Empty
        };
}
