using Elrinex.Desktop.Common.Models.Authorization;

namespace Elrinex.Desktop.Common.Helpers
{
    /// <summary>
    /// Reads the Elrinex user type of the identity provider's metadata by name; anything else is <see cref="Auth0UserType.None"/>.
    /// </summary>
    public class Auth0UserTypeJsonConverter : EnumNameConverter<Auth0UserType>
    {
        /// <summary>
        /// None is the fallback for a missing, empty, non-string or unknown value.
        /// </summary>
        public Auth0UserTypeJsonConverter() : base(Auth0UserType.None)
        {
        }
    }
}
