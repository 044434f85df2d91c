using Elrinex.Desktop.Common.Models.UserContext;
using System;
using Microsoft.Win32;

namespace Elrinex.Desktop.Common.Services
{
    /// <summary>
    /// Member order fixes the underlying values, from AT=0 to AgentAvatar=5. If these are stored as
    /// numbers, add new members only at the end.
    /// </summary>
    public enum ProductType
    {
        AT, //Audio Translate
        NC, //Neutral Converter
        Unknown, //Unknown
        Both, //licensed for both products (backend)
        Agent, //agent user role's product (Auth0)
        AgentAvatar, //avatar user role's product (Auth0)
    }
    public interface IUserContextService
    {
        UserContext Context { get; }
        void Initialize(string userName);
        /// <summary>
        /// persistContext defaults to true. AppInsightsTelemetryService passes false when it stores
        /// the unique id.
        /// </summary>
        void UpdateContext<T>(ContextType key, T value, bool isProductTypeMismatch = false, bool persistContext = true);
        void ClearContext(bool forceClearOldScheme = false);
        bool IsAccessTokenValid();
        bool IsRefreshTokenValid();
    }
}
