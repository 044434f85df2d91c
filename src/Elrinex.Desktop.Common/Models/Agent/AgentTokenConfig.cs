/*
 * Holds access and refresh tokens with optional expiry times; nothing here checks or renews them.
 */
using System;

namespace Elrinex.Desktop.Common.Models.Agent
{
    public class AgentTokenConfig
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public DateTime? AccessTokenExpiry { get; set; }

        public DateTime? RefreshTokenExpiry { get; set; }
    }
}
