/*
 * Sign-on contract that is initialized with a provider connection string, logs in to get user
 * info, logs out and reports login state.
 */
using System.Threading.Tasks;
using Elrinex.Desktop.Common.Models.Authorization;

namespace Elrinex.Desktop.Common.Services
{
    public interface ISingleSignOnService
    {
        bool IsLoggedIn { get; }
        void Initialize(string idpConnectionString);
        Task LogoutAsync();
        Task<Auth0UserInfo> LoginAsync();
    }
}
