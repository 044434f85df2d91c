/*
 * Reads and writes string, bool and int settings in the registry, using [CallerMemberName] so a
 * property calling these helpers uses its own name as the value name. Per-user settings live under
 * the application's key in HKCU, and a shared vendor key holds global values; both are created
 * when missing. Machine-wide values are read-only from HKLM, and a missing key there gives the
 * default. Bools and ints are stored as text and parsed back, falling back to the default when
 * parsing fails.
 */
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Elrinex.Desktop.Common.Helpers;

namespace Elrinex.Desktop.Common.Services.Impl;

public static class RegSettings
{
    public static string? GetHklmValue(string? defaultValue = "", [CallerMemberName] string? settingName = null, string? appName = null)
    {
        using var rkApp = OpenHklm(appName);
        if (rkApp == null)
        {
            return defaultValue;
        }

        // A missing value gives defaultValue; a value that is not a string makes the cast throw.
        return rkApp.GetValue(settingName, null) is not { } value ? defaultValue : (string)value;
    }

    public static string? GetValue(string? defaultValue = "", [CallerMemberName] string? settingName = null)
    {
        using var rkApp = OpenHkcu();
        return rkApp.GetValue(settingName, null) is not { } value ? defaultValue : (string)value;
    }

    public static void SetValue(string? value, [CallerMemberName] string? settingName = null)
    {
        using var rkApp = OpenHkcu();
        // A null, empty or whitespace value deletes the registry value instead of storing it, and
        // a missing value is not an error.
        if (string.IsNullOrWhiteSpace(value))
        {
            rkApp.DeleteValue(settingName, false);
            return;
        }

        rkApp.SetValue(settingName, value);
    }

    public static bool GetBoolValue(bool defaultValue = false, [CallerMemberName] string? settingName = null)
    {
        var value = GetValue(string.Empty, settingName);

        try
        {
            // bool.TryParse ignores case and surrounding whitespace, so the "True"/"False" text
            // written by SetBoolValue reads back; an empty or missing value gives the default.
            var isParsed = bool.TryParse(value, out var result);
            return isParsed ? result : defaultValue;
        }
        catch
        {
            return defaultValue;
        }
    }

    public static bool GetHklmBoolValue(bool defaultValue = false, [CallerMemberName] string? settingName = null)
    {
        string? value = GetHklmValue(string.Empty, settingName);

        try
        {
            var isParsed = bool.TryParse(value, out var result);
            return isParsed ? result : defaultValue;
        }
        catch
        {
            return defaultValue;
        }
    }

    public static void SetBoolValue(bool value, [CallerMemberName] string? settingName = null)
    {
        using var rkApp = OpenHkcu();
        // Stored as the string "True" or "False" rather than as a DWORD, matching how GetBoolValue
        // reads it.
        rkApp.SetValue(settingName, value.ToString());
    }

    public static int GetIntValue(int defaultValue = 0, [CallerMemberName] string? settingName = null)
    {
        var value = GetValue(string.Empty, settingName);

        try
        {
            // Text such as "12" parses; anything else, including a missing value, gives the
            // default.
            var isParsed = int.TryParse(value, out var result);
            return isParsed ? result : defaultValue;
        }
        catch
        {
            return defaultValue;
        }
    }

    public static int GetHklmIntValue(int defaultValue = 0, [CallerMemberName] string? settingName = null)
    {
        string? value = GetHklmValue(string.Empty, settingName);

        try
        {
            var isParsed = int.TryParse(value, out var result);
            return isParsed ? result : defaultValue;
        }
        catch
        {
            return defaultValue;
        }
    }

    public static void SetGlobalHkCuValue(string? value, [CallerMemberName] string? settingName = null)
    {
        using var rkApp = OpenHkCuCompanyFolder();
        if (string.IsNullOrWhiteSpace(value))
        {
            rkApp.DeleteValue(settingName, false);
            return;
        }

        rkApp.SetValue(settingName, value);
    }

    public static string GetHklmRunValue(string appName)
    {
        using var rkApp = OpenHklmRunFolder();
        if (rkApp != null)
        {
            // Returns the startup command registered for appName under the machine-wide Run key,
            // or an empty string when the key or the entry is missing.
            return rkApp.GetValue(appName, null) is not { } value ? string.Empty : (string)value;
        }

        return string.Empty;
    }

    public static string? GetGlobalHkCuValue(string? defaultValue = "", [CallerMemberName] string? settingName = null)
    {
        using var rkApp = OpenHkCuCompanyFolder();
        return rkApp.GetValue(settingName, null) is not { } value ? defaultValue : (string)value;
    }

    private static RegistryKey OpenHkcu()
    {
        string key = $@"Software\Elrinex.ai\{AppStringConstants.AppName}";
        // Opened writable, and created if it does not exist yet, so the HKCU helpers always get a
        // key.
        return Registry.CurrentUser.OpenSubKey(key, true) ?? Registry.CurrentUser.CreateSubKey(key);
    }

    private static RegistryKey? OpenHklm(string? appName = null)
    {
        var key = @"Software\Elrinex.ai\";
        // Without appName this reads the current application's key; with it, another application's
        // key under the same vendor key.
        key = string.IsNullOrEmpty(appName) ? key + $@"{AppStringConstants.AppName}" : key + $@"{appName}";
        return Registry.LocalMachine.OpenSubKey(key + @"\", false);
    }

    private static RegistryKey OpenHkCuCompanyFolder()
    {
        string key = @"Software\Elrinex.ai";
        return Registry.CurrentUser.OpenSubKey(key, true) ?? Registry.CurrentUser.CreateSubKey(key);
    }

    private static RegistryKey? OpenHklmRunFolder()
    {
        string key = @"Software\Microsoft\Windows\CurrentVersion\Run";
        return Registry.LocalMachine.OpenSubKey(key, false);
    }
}
