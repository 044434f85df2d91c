/*
 * Sign-on provider contract with Initialize, an OIDC login that takes an identity-provider
 * connection string, and logout.
 */
using System.Threading.Tasks;
using Duende.IdentityModel.OidcClient;

namespace Elrinex.Desktop.Common.Services
{
    public interface ISingleSignOnProviderService
    {
        void Initialize();
        Task<LoginResult> BeginLoginAsync(string idpConnectionString);
        Task LogoutAsync();
    }
}
