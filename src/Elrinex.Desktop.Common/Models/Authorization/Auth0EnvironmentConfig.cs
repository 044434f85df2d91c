/*
 * Holds the Auth0 domain, client id and scope; each is null until set.
 */
using Elrinex.Desktop.Common.Helpers;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Authorization
{
    public class Auth0EnvironmentConfig
    {
        public string Auth0Domain { get; set; }
        public string Auth0ClientId { get; set; }
        public string Auth0Scope { get; set; }
    }
}
