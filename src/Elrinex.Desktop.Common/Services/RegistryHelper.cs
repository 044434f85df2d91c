using System.Security;
using Elrinex.Desktop.Common.Helpers;
using Microsoft.Win32;

namespace Elrinex.Desktop.Common.Services;

/// <summary>
/// Per-user registry entries of the app: the sign-in callback protocol and the old per-user auto-run entry.
/// </summary>
public static class RegistryHelper
{
    private const string ClassesKey = @"Software\Classes";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Registers the product's sign-in callback URL protocol for the current user (HKCU\Software\Classes\&lt;scheme&gt;),
    /// opening the running executable with the callback URL. Returns false when the product has no protocol or it
    /// can't be registered.
    /// </summary>
    public static bool EnsureSignOnCallbackProtocolRegistered(ProductType productType, string productName)
    {
        var scheme = Auth0Settings.GetAuth0CallbackScheme(productType);
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(scheme) || string.IsNullOrEmpty(executablePath))
        {
            return false;
        }

        try
        {
            // CreateSubKey opens the key when it already exists, so calling this again overwrites
            // the same values. HKCU needs no elevation.
            using var protocolKey = Registry.CurrentUser.CreateSubKey($@"{ClassesKey}\{scheme}");
            protocolKey.SetValue(string.Empty, $"URL:{productName}");
            // An empty "URL Protocol" value is what makes Windows treat the key as a URL protocol
            // handler.
            protocolKey.SetValue("URL Protocol", string.Empty);

            using var commandKey = protocolKey.CreateSubKey(@"shell\open\command");
            // Both parts are quoted. A path with spaces still resolves, and the callback URL
            // arrives as one argument in %1.
            commandKey.SetValue(string.Empty, $"\"{executablePath}\" \"%1\"");
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the app's entry from the current user's Run key; the app is started from the machine-wide Run key.
    /// </summary>
    public static void CleanupWindowsLocalUserAutoRunKey()
    {
        // When the Run key is absent, OpenSubKey returns null and nothing happens. A missing value
        // is ignored too.
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        runKey?.DeleteValue(AppStringConstants.AppName, throwOnMissingValue: false);
    }
}
