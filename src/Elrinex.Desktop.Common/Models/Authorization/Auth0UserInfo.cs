/*
 * Builds a user record from an OIDC login result. It takes the sub, aud and iss claims, the token
 * response and a creation time, then deserializes two JSON claims found under a caller-given
 * namespace into a profile and metadata. Either nested object stays null when its claim is missing
 * or empty.
 */
using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;

namespace Elrinex.Desktop.Common.Models.Authorization
{
    public class Auth0UserInfo
    {
        public string Subject { get; init; }
        public string Audience { get; init; }
        public string Issuer { get; init; }
        public DateTime? CreatedAtUtc { get; init; }
        public Auth0UserProfile UserProfile { get; set; }
        public Auth0UserMetadata Metadata { get; set; }
        public TokenResponse TokenResponse { get; set; }

        public static Auth0UserInfo FromLoginResult(LoginResult loginResult, string namespaceUrl)
        {
            var userInfo = new Auth0UserInfo();

            // A null result or a result with no user gives an instance whose members are all null,
            // not an exception.
            if (loginResult?.User is null)
            {
                return userInfo;
            }
            // User is known to be non-null at this point, so claims come straight from that
            // principal.
            var claims = loginResult?.User?.Claims ?? throw new ArgumentNullException(nameof(loginResult));

            // Each standard claim is null if missing. CreatedAtUtc records when this object was
            // built, not any time taken from the token.
            userInfo = new Auth0UserInfo
            {
                Subject = GetClaimValue(claims, "sub"),
                Audience = GetClaimValue(claims, "aud"),
                Issuer = GetClaimValue(claims, "iss"),
                CreatedAtUtc = DateTime.UtcNow,
                TokenResponse = loginResult.TokenResponse
            };
            
            // Example: with namespaceUrl "ns", the profile claim type is "ns/user_info" and the
            // metadata claim type is "ns/elrinex_user_metadata".
            var userProfileClaim = claims.FirstOrDefault(c => c.Type == GetUserProfileClaimFromNamespace(namespaceUrl));
            if (!string.IsNullOrEmpty(userProfileClaim?.Value))
            {
                // Malformed JSON in the claim makes JsonSerializer throw JsonException, which
                // propagates out of FromLoginResult.
                userInfo.UserProfile = JsonSerializer.Deserialize<Auth0UserProfile>(userProfileClaim.Value);
            }
            
            var metadataClaim = claims.FirstOrDefault(c => c.Type == GetMetadataClaimNamespace(namespaceUrl));
            if (!string.IsNullOrEmpty(metadataClaim?.Value))
            {
                userInfo.Metadata = JsonSerializer.Deserialize<Auth0UserMetadata>(metadataClaim.Value);
            }

            return userInfo;
        }

        
        private static string GetClaimValue(IEnumerable<Claim> claims, string claimType)
        {
            // Type matching is exact and case-sensitive; when several claims share a type, only
            // the first counts.
            return claims.FirstOrDefault(c => c.Type == claimType)?.Value;
        }

        private static string GetUserProfileClaimFromNamespace(string namespaceUrl)
        {
            // Plain concatenation: a trailing slash in namespaceUrl gives a double slash, and a
            // null namespace gives "/user_info".
            return namespaceUrl + "/user_info";
        }

        private static string GetMetadataClaimNamespace(string namespaceUrl)
        {
            return namespaceUrl + "/elrinex_user_metadata";
        }
    }
}
