namespace Elrinex.Desktop.Common.Services;

/// <summary>
/// API key of the installer calls (<c>RequestAuthenticationType.ApiKey</c>: installer-id verification,
/// post-install status). The key is supplied by the maker's release build; this source tree holds none.
/// </summary>
public static class ApiKeyHelper
{
    /// <summary>
    /// Set by the maker's release build; empty in this tree.
    /// </summary>
    private const string InstallerApiKey = "";

    /// <summary>
    /// Returns the constant unchanged, so every installer call made with ApiKey authentication uses
    /// the same key.
    /// </summary>
    public static string GetApiKey()
    {
        return InstallerApiKey;
    }
}
