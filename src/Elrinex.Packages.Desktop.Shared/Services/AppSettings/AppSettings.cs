/*
 * Exposes the application's settings as typed properties, most of them kept as strings under the
 * current user's registry key through the base-class helpers. Each getter reads the stored string
 * named after the property and converts it. When nothing is stored, it falls back to the
 * property's DefaultValue attribute or a hard-coded value. Most setters turn the value back into
 * an invariant string, which also raises PropertyChanged. A few values come from elsewhere:
 * Environment from the entry assembly's product name, LogsDir and AppInsightsStorageDir from
 * process environment variables, and MachineLicenseKey from the local-machine registry.
 * Environment feeds LogsDir, ApiUrl and EnableDiagnostics, and LogsDir in turn feeds
 * AppInsightsStorageDir.
 */
using CoreAudioLib.Enums;
using Microsoft.Win32;
using Elrinex.Packages.Desktop.Shared.Extensions;
using Elrinex.Packages.Desktop.Shared.Interfaces;
using Elrinex.Packages.Desktop.Shared.IoC;
using Elrinex.Packages.Desktop.Shared.Models;
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Elrinex.Packages.Desktop.Shared.Services.AppSettings;

/// <summary>
/// Registered as a singleton behind IAppSettings, so the cached fields below last as long as that
/// single instance.
/// </summary>
[ContainerRegistration(
    InterfaceType = typeof(IAppSettings),
    Lifetime = ObjectLifetime.Singleton,
    Configuration = "Default")]
public class AppSettings : AppSettingsCore, IAppSettings
{
    /// <summary>
    /// Filled only through the LogsDir setter; the getter never writes it, so a value set here
    /// overrides both the environment variable and the computed path.
    /// </summary>
    private string _logsDir = string.Empty;
    /// <summary>
    /// When non-empty, overrides both the stored registry value and the URL chosen by environment.
    /// </summary>
    private string _apiUrl = string.Empty;
    /// <summary>
    /// Cache for AppInsightsStorageDir, filled on the first get or by the setter.
    /// </summary>
    private string _appInsightsStorageDir = string.Empty;
    /// <summary>
    /// Null until Environment is first worked out without a debugger attached; after that it holds
    /// the detected environment.
    /// </summary>
    private ProductEnvironment? _environment;

    public string Configuration { get; set; } = "Default";

    public bool EnableLatencyMonitor
    {
        get
        {
            // This property has no DefaultValue attribute, so when nothing is stored
            // GetDefaultValue returns false; the flag is on only if the registry holds "True".
            var str = GetUserSettingValue();
            str ??= GetDefaultValue<bool>().ToString();

            return Convert.ToBoolean(str);
        }
    }

    /// <summary>
    /// True to enable auto feedback to server, false otherwise.
    /// </summary>
    [DefaultValue(true)]
    public bool EnableAutoFeedback
    {
        get
        {
            // With nothing stored, the attribute yields true; bool.ToString gives "True", which
            // Convert.ToBoolean reads back.
            var str = GetUserSettingValue();
            str ??= GetDefaultValue<bool>().ToString();

            return Convert.ToBoolean(str);
        }
    }

    public bool FireTestFeedbackAutoUploadEvent
    {
        get
        {
            // Like EnableLatencyMonitor, there is no default attribute, so a missing value reads
            // as false.
            var str = GetUserSettingValue();
            str ??= GetDefaultValue<bool>().ToString();

            return Convert.ToBoolean(str);
        }
    }

    /// <summary>
    /// Last submit time for telemetry feedback (UTC).
    /// </summary>
    public DateTime? TelemetryFeedbackLastSubmitTimeUtc
    {
        get
        {
            var str = GetUserSettingValue();
            // A missing or empty value means no submission is recorded, and null is returned.
            if (string.IsNullOrEmpty(str))
            {
                return default;
            }

            // Parses the round-trip "o" text written by the setter; RoundtripKind keeps the kind,
            // so a value ending in "Z" comes back with Kind Utc instead of being shifted to local
            // time.
            var parsed = DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result);
            if (!parsed)
            {
                return default;
            }

            return result;
        }
        // Assigning null passes null down, which makes the base Write delete the registry value.
        set => SetUserSettingValue(value?.ToString("o", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Number of minutes to block further telemetry feedbacks.
    /// </summary>
    [DefaultValue(240)]
    public int TelemetryFeedbackBlockDeltaMinutes
    {
        get
        {
            var str = GetUserSettingValue();
            // A missing value gives 240 from the attribute; stored text is parsed with
            // Convert.ToInt32.
            return str == null
                ? GetDefaultValue<int>()
                : Convert.ToInt32(str);
        }
    }

    public ProductEnvironment Environment
    {
        get
        {
            // A debugger forces Dev and is checked before the cache, so while debugging the cache
            // is neither read nor filled.
            if (Debugger.IsAttached)
            {
                return ProductEnvironment.Dev;
            }

            // this setting won't change during the app lifetime
            if (_environment.HasValue)
            {
                return _environment.Value;
            }

            var environment = ProductEnvironment.Prod;
            var entryAssembly = Assembly.GetEntryAssembly();
            var product = entryAssembly!.GetCustomAttribute<AssemblyProductAttribute>()!.Product;

            // Every enum member is tested and a later match overwrites an earlier one; when no tag
            // matches, the result stays Prod.
            foreach (var value in Enum.GetValues<ProductEnvironment>())
            {
                var enumDisplayString = value.ToString()?.ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(enumDisplayString))
                {
                    environment = ProductEnvironment.Prod;
                    break;
                }

                // The environment is a parenthesised tag in the product name, compared ignoring
                // case: a product of "Tool (UAT)" contains "(uat)" and yields Uat.
                if (product.Contains($"({enumDisplayString})", StringComparison.OrdinalIgnoreCase))
                {
                    environment = value;
                }
            }

            // Cached so the assembly attribute scan runs once per instance.
            _environment = environment;
            return _environment.Value;
        }
    }

    public string LogsDir
    {
        get
        {
            // A value assigned through the setter wins over every other source.
            if (!string.IsNullOrEmpty(_logsDir))
            {
                return _logsDir;
            }

            // global::System.Environment is spelled out because the Environment property hides the
            // System.Environment class inside this type. After the first call this variable holds
            // the computed path, so later gets return it directly; a variable set before launch
            // overrides the computed default.
            var logsDir = global::System.Environment.GetEnvironmentVariable("LOGS_DIR_PATH");
            if (!string.IsNullOrEmpty(logsDir))
            {
                return logsDir;
            }

            // Compares the lower-cased environment name with "dev"; only Dev gets the extra
            // "local" subfolder, which keeps its logs apart.
            logsDir = Environment.ToString().ToLowerInvariant() == "dev"
                ? @"%LOCALAPPDATA%\Sanas.ai\local\Logs\"
                : @"%LOCALAPPDATA%\Sanas.ai\Logs\";

            // Expands %LOCALAPPDATA% to the user's real folder, then publishes the result for this
            // process only; the directory itself is not created here.
            logsDir = global::System.Environment.ExpandEnvironmentVariables(logsDir);
            global::System.Environment.SetEnvironmentVariable("LOGS_DIR_PATH", logsDir, EnvironmentVariableTarget.Process);
            return logsDir;
        }
        set => _logsDir = value;
    }

    /// <summary>
    /// On for Dev and Pr only; with a debugger attached Environment is Dev, so this is true there.
    /// </summary>
    public bool EnableDiagnostics => Environment is ProductEnvironment.Dev or ProductEnvironment.Pr;

    [Required]
    public string ApiUrl
    {
        get
        {
            // Resolution order: the setter value, then the stored "ApiUrl" registry value, then a
            // URL chosen by Environment.
            if (!string.IsNullOrEmpty(_apiUrl))
            {
                return _apiUrl;
            }

            var value = GetUserSettingValue();
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Dev and Pr share one URL; Prod and any other member fall to the default branch.
            return Environment switch
            {
                ProductEnvironment.Dev => "https://portal-dev.example",
                ProductEnvironment.Pr => "https://portal-dev.example",
                ProductEnvironment.Uat => "https://portal-uat.example",
                _ => "https://portal.example"
            };
        }
        // Sets only the in-memory override; nothing is written to the registry and no
        // PropertyChanged is raised.
        set => _apiUrl = value!;
    }

    /// <summary>
    /// Nothing is stored for this property; it returns the attribute's value through
    /// GetDefaultValue.
    /// </summary>
    [Browsable(false)]
    [DefaultValue("http://localhost:5001")]
    public string BootstrapperUrl => GetDefaultValue<string>();

    /// <summary>
    /// The key text comes from the attribute through GetDefaultValue, so no registry value can
    /// replace it.
    /// </summary>
    [Browsable(false)]
    [DefaultValue("MIIBCgKCAQEAyvY+Fe7VBUQB1yLsxfuOwx9JxJQilDTx6t+ssIfMb/f8ouwRTibFX2XCwjzmr/Yg28zKA12P6RJdMW6mwJTlpngzxRoowbtR+OLETBic5aQN2zxff34MJBU9EQI+ExYASmpMmZNdcor9AhqWCtYrJ5fOk77EEQ4opgndgQisb5sniGIYKdbaDB1GyAmWdy88c1jqMrlt20HZk/9AHEubeqJkCvXnjPmFdIKplguGIhfRQf84XixeGx1jjpOSRVmn0RDOfDih6f0Hw5mhuqSE1IGWFf3hav5o5VX7gIwzZPPOe4i0yD5vPGKW8RnJFUw3eGRyYSHZP06Yp8Fd/+B8KQIDAQAB")]
    public string WebAppResponseSignaturePublicKey => GetDefaultValue<string>();

    /// <summary>
    /// Passed through as opaque text; setting null removes the stored value.
    /// </summary>
    [Browsable(false)]
    public string? CallStatusPopupPosition
    {
        get => GetUserSettingValue();
        set => SetUserSettingValue(value);
    }

    [DefaultValue("Calibri")]
    [Category("Appearance")]
    [DisplayName("Font family")]
    [Description("The font family of the UI.")]
    public string? FontFamily
    {
        // A stored empty string is returned as it is; only a missing value falls back to
        // "Calibri".
        get => GetUserSettingValue() ?? GetDefaultValue<string>();
        set => SetUserSettingValue(value);
    }

    [DefaultValue(14d)]
    [Category("Appearance")]
    [DisplayName("Font size")]
    [Description("The size of the main UI font in points.")]
    public double FontSize
    {
        get
        {
            var value = GetUserSettingValue();
            // Invariant culture on both read and write means "14.5" round-trips even under a
            // locale that uses a comma as the decimal separator.
            return value == null
                ? GetDefaultValue<double>()
                : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
        set => SetUserSettingValue(value.ToString(CultureInfo.InvariantCulture));
    }

    [Category("Audio")]
    [DefaultValue(true)]
    [DisplayName("Enable accent translation")]
    public bool IsVoiceConversionEnabled
    {
        get
        {
            var str = GetUserSettingValue();
            str ??= GetDefaultValue<bool>().ToString();
            return Convert.ToBoolean(str);
        }
        set => SetUserSettingValue(value.ToString(CultureInfo.InvariantCulture));
    }

    [Category("General")]
    [DisplayName("Auto update enabled")]
    [DefaultValue(false)]
    public bool IsAutoUpdateEnabled
    {
        get
        {
            var str = GetUserSettingValue();
            str ??= GetDefaultValue<bool>().ToString();
            return Convert.ToBoolean(str);
        }
        set => SetUserSettingValue(value.ToString(CultureInfo.InvariantCulture));
    }

    [Category("Audio")]
    [DisplayName("Input device details")]
    public AudioDeviceInfo? InputDevice
    {
        // Stored as JSON; the two JsonIgnore properties of AudioDeviceInfo are left out. Each get
        // deserializes a new object, so changes to the returned instance are kept only if it is
        // assigned back.
        get => GetUserSettingValue<AudioDeviceInfo>();
        set => SetUserSettingValue(value);
    }

    [Category("Audio")]
    [DisplayName("Output device details")]
    public AudioDeviceInfo? OutputDevice
    {
        get => GetUserSettingValue<AudioDeviceInfo>();
        set => SetUserSettingValue(value);
    }

    [Category("Audio")]
    [DisplayName("Voice")]
    public AgentGender Voice
    {
        // A missing or unrecognised value yields Male.
        get => Enum.TryParse(GetUserSettingValue(), out AgentGender voice)
            ? voice
            : AgentGender.Male;
        set => SetUserSettingValue(value.ToString());
    }

    [Category("Audio")]
    [DisplayName("Audio buffer size")]
    [DefaultValue(1600)]
    public uint AudioBufferSize
    {
        get => 1600u;
        set => SetUserSettingValue(value.ToString(CultureInfo.InvariantCulture));
    }

    [Category("Audio")]
    [DisplayName("Number of processing threads")]
    [DefaultValue(1)]
    public int NumThreads
    {
        get
        {
            var value = GetUserSettingValue();
            return value == null
                ? GetDefaultValue<int>()
                : Convert.ToInt32(value);
        }
        set => SetUserSettingValue(value.ToString(CultureInfo.InvariantCulture));
    }

    [Browsable(false)]
    public string? LicenseId
    {
        // A missing value reads as an empty string, so callers get no null despite the nullable
        // type.
        get => GetUserSettingValue() ?? string.Empty;
        set => SetUserSettingValue(value);
    }

    [Browsable(false)]
    public string? LastAudioFile
    {
        get => GetUserSettingValue() ?? string.Empty;
        set => SetUserSettingValue(value);
    }

    [Category("General")]
    [DisplayName("Converted files directory")]
    public string? ConvertedFilesDir
    {
        get => GetUserSettingValue() ?? string.Empty;
        set => SetUserSettingValue(value);
    }

    [Browsable(false)]
    [DefaultValue("")]
    public string AppInsightsConnectionString =>
        "InstrumentationKey=<instrumentation-key>;IngestionEndpoint=https://appinsights.example/";

    public string AppInsightsStorageDir
    {
        get
        {
            // Resolution order: the cached field, then TELEMETRY_STORAGE_DIR_PATH, then a
            // Telemetry folder under LogsDir.
            if (!string.IsNullOrEmpty(_appInsightsStorageDir))
            {
                return _appInsightsStorageDir;
            }

            var appInsightsStorageDir = global::System.Environment.GetEnvironmentVariable("TELEMETRY_STORAGE_DIR_PATH");
            if (string.IsNullOrEmpty(appInsightsStorageDir))
            {
                // CreateDirectory also creates missing parents such as the logs folder, and does
                // nothing if the folder exists; a path taken from the environment variable is not
                // created.
                appInsightsStorageDir = Path.Combine(LogsDir, "Telemetry");
                Directory.CreateDirectory(appInsightsStorageDir);
                global::System.Environment.SetEnvironmentVariable("TELEMETRY_STORAGE_DIR_PATH", appInsightsStorageDir, EnvironmentVariableTarget.Process);
            }

            // Whichever source was used is cached, so later changes to the variable are not seen.
            _appInsightsStorageDir = appInsightsStorageDir;
            return _appInsightsStorageDir;
        }
        set => _appInsightsStorageDir = value;
    }

    /// <summary>
    /// Default value is 2 MB
    /// </summary>
    [DefaultValue(2 * 1024 * 1024)]
    public int AppInsightsMaxTransmissionStorageCapacity
    {
        get
        {
            // A missing value gives 2097152 bytes (2 × 1024 × 1024) from the attribute.
            var value = GetUserSettingValue();
            return value == null
                ? GetDefaultValue<int>()
                : Convert.ToInt32(value);
        }
        set => SetUserSettingValue(value.ToString(CultureInfo.InvariantCulture));
    }

    [DefaultValue(1)]
    public int AppInsightsMaxTelemetryBufferCapacity
    {
        get
        {
            var value = GetUserSettingValue();
            return value == null
                ? GetDefaultValue<int>()
                : Convert.ToInt32(value);
        }
        set => SetUserSettingValue(value.ToString(CultureInfo.InvariantCulture));
    }

    [DefaultValue(10)]
    public int AppInsightsMaxTransmissionBufferCapacity
    {
        get
        {
            var value = GetUserSettingValue();
            return value == null
                ? GetDefaultValue<int>()
                : Convert.ToInt32(value);
        }
        set => SetUserSettingValue(value.ToString(CultureInfo.InvariantCulture));
    }

    [Browsable(false)]
    [DefaultValue("")]
    public string MachineLicenseKey
    {
        get
        {
            // Opened read-only from the local-machine hive, unlike the per-user settings; a
            // missing key or value yields an empty string, and surrounding whitespace is trimmed.
            using var key = Registry.LocalMachine.OpenSubKey($@"Software\Elrinex.ai\{Strings.AppName}");
            var value = (string?)key?.GetValue("MachineLicenseKey") ?? string.Empty;
            return value.Trim();
        }
    }

    [DefaultValue(true)]
    public bool IsMagicAudioEnabled
    {
        get
        {
            var str = GetUserSettingValue();
            str ??= GetDefaultValue<bool>().ToString();
            return Convert.ToBoolean(str);
        }
        set => SetUserSettingValue(value.ToString(CultureInfo.InvariantCulture));
    }

    [DefaultValue(false)]
    public bool IsLicensed
    {
        get
        {
            var str = GetUserSettingValue();
            str ??= GetDefaultValue<bool>().ToString();
            return Convert.ToBoolean(str);
        }
        set => SetUserSettingValue(value.ToString(CultureInfo.InvariantCulture));
    }

    [DefaultValue("")]
    public string LocalLicenseKey
    {
        // A missing value falls back to the empty string from the attribute.
        get => GetUserSettingValue() ?? GetDefaultValue<string>();
        set => SetUserSettingValue(value);
    }

    /// <summary>
    /// shadow setting for LicensedCustomerName field in RegistryKey
    /// </summary>
    [DefaultValue("")]
    public string LicensedCustomerName
    {
        get => GetUserSettingValue() ?? GetDefaultValue<string>();
        set => SetUserSettingValue(value);
    }

    public string LicenseCache
    {
        get => GetUserSettingValue() ?? GetDefaultValue<string>();
        set => SetUserSettingValue(value);
    }

    public string GetModelsPath()
    {
        // BUILD_ROOT, when set, takes precedence, and the path returned then has no trailing
        // separator.
        var buildRoot = global::System.Environment.GetEnvironmentVariable("BUILD_ROOT");
        if (!string.IsNullOrWhiteSpace(buildRoot))
        {
            return Path.Combine(buildRoot, "Shared", "Models");
        }

        // AppContext.BaseDirectory ends in a separator, so GetDirectoryName only drops it:
        // "C:\App\" becomes "C:\App", giving "C:\App\Models\" with a trailing backslash.
        return Path.Combine(Path.GetDirectoryName(AppContext.BaseDirectory)!, "Models") + @"\";
    }
}
