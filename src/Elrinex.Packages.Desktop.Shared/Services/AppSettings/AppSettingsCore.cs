/*
 * Keeps settings as named string values under a per-application key in the current user's registry
 * hive, naming each value after the calling property through CallerMemberName. Getters read
 * through GetUserSettingValue, which yields null when the value is missing or reading fails.
 * SetUserSettingValue stores the value, or deletes it for null, and then raises PropertyChanged.
 * Class-typed settings are stored as JSON, and GetDefaultValue reads the calling property's
 * DefaultValue attribute. Each read and write opens and disposes its own key.
 */
using Microsoft.Win32;
using Elrinex.Packages.Desktop.Shared.Models;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Elrinex.Packages.Desktop.Shared.Services.AppSettings;

public abstract class AppSettingsCore : INotifyPropertyChanged
{
    private RegistryKey? OpenHkcu()
    {
        var path = $@"Software\Elrinex.ai\{Strings.AppName}";
        // Opens the key for writing and creates it on first use.
        return Registry.CurrentUser.OpenSubKey(path, true)
               ?? Registry.CurrentUser.CreateSubKey(path);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected string? GetUserSettingValue([CallerMemberName] string? settingName = null)
    {
        return Read(settingName);
    }

    protected T? GetUserSettingValue<T>([CallerMemberName] string? settingName = null) where T : class
    {
        var value = Read(settingName);
        return value == null
            ? default
            : JsonSerializer.Deserialize<T>(value);
    }

    protected void SetUserSettingValue(string? value, [CallerMemberName] string? settingName = null)
    {
        Write(settingName!, value!);
        OnPropertyChanged(settingName!);
    }

    protected void SetUserSettingValue<T>(T value, [CallerMemberName] string? settingName = null) where T : class
    {
        var json = value == null
            ? null
            : JsonSerializer.Serialize(value);

        Write(settingName!, json!);
        OnPropertyChanged(settingName!);
    }

    protected T GetDefaultValue<T>([CallerMemberName] string settingName = "")
    {
        var attributes = TypeDescriptor.GetProperties(this)[settingName]!.Attributes;
        if (attributes[typeof(DefaultValueAttribute)] is DefaultValueAttribute defaultValueAtt)
        {
            // The cast unboxes, so the attribute value's type must match T exactly:
            // DefaultValue(14d) works for double, but an int literal would not.
            return (T)defaultValueAtt.Value!;
        }

        return default!;
    }

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void Write(string settingName, string value)
    {
        using var key = OpenHkcu();

        // Null deletes the value; the false argument means no error when the value is already
        // absent.
        if (value == null)
        {
            key!.DeleteValue(settingName, false);
            return;
        }

        key!.SetValue(settingName, value);
    }

    private string? Read(string? settingName)
    {
        return GetSetting(settingName)?.Value;
    }

    private Setting? GetSetting(string? settingName)
    {
        // Any exception while reading is caught and reported as no value, so callers fall back to
        // their defaults.
        try
        {
            using var key = OpenHkcu();
            var value = (string?)key!.GetValue(settingName, null);

            return value == null
                ? null
                : new Setting
                {
                    Name = settingName!,
                    Value = value,
                    UserName = Environment.UserName
                };
        }
        catch
        {
            return null;
        }
    }
}
