namespace Elrinex.Desktop.Common.Models.Agent
{
    /// <summary>
    /// Credential a REST request carries.
    /// </summary>
    public enum RequestAuthenticationType
    {
        /// <summary>
        /// None is the default value: no credential is attached.
        /// </summary>
        None,
        AccessToken,
        RefreshToken,
        ApiKey
    }
}
