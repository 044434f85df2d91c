/*
 * Reads and writes the desktop app's settings, working from two sources: the entry assembly's
 * product string, which fixes the product name, product type and voice-processing specialization,
 * and the RegSettings store, which holds user choices, feature flags, device selections and
 * telemetry timing. The product-string values are parsed on first access and cached in nullable or
 * string fields. The constructor seeds the in-memory agent model settings from a
 * per-specialization defaults table, so it already needs the product string. Environment-dependent
 * values such as service addresses and the logs folder are computed again on every access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Services.Impl;

public class CommonSettings : ICommonSettings
{
    /// <summary>
    /// Caches filled on first read by the matching property; null or empty means not yet resolved.
    /// </summary>
    private VoiceProcessingSpecialization? _specialization;
    private ProductType? _productType;
    private string _productAssemblyName;
    private string _productName;

    /// <summary>
    /// One row of recommended model settings: ALC flag, Vad, volume gain and Tao levels.
    /// </summary>
    private record DefaultModelConfig(
        bool ALC,
        AgentVad Vad,
        AgentVolumeGain VolumeGain,
        AgentTao Tao);

    // Maps build specialisations to recommended model settings
    private readonly Dictionary<VoiceProcessingSpecialization, DefaultModelConfig> _modelDefaults = new()
    {
        {
            VoiceProcessingSpecialization.IND, new DefaultModelConfig(
                ALC: true,
                Vad: AgentVad.Vad4,
                VolumeGain: AgentVolumeGain.VolGain0,
                Tao: AgentTao.Tao2)
        },
        {
            VoiceProcessingSpecialization.PHL, new DefaultModelConfig(
                ALC: true,
                Vad: AgentVad.Vad4,
                VolumeGain: AgentVolumeGain.VolGain0,
                Tao: AgentTao.Tao2)
        },
        {
            VoiceProcessingSpecialization.VE, new DefaultModelConfig(
                ALC: false,
                Vad: AgentVad.Vad0,
                VolumeGain: AgentVolumeGain.VolGain0,
                Tao: AgentTao.Tao0)
        }
    };

    public CommonSettings()
    {
        // Field initializers run before this body, so _modelDefaults is filled here.
        // Specialization is resolved from the product string, and the indexer throws if that
        // specialization has no row in the table.
        AgentVad = _modelDefaults[Specialization].Vad;
        AgentVolumeGain = _modelDefaults[Specialization].VolumeGain;
        AgentTao = _modelDefaults[Specialization].Tao;
        AgentALC = _modelDefaults[Specialization].ALC;
    }

    public ProductType ProductType
    {
        get
        {
            if (!_productType.HasValue)
            {
                // Collects every parenthesised group in the product string. For "Foo (nc) (sea)"
                // the matches are "(nc)" and "(sea)".
                var matches = Regex.Matches(ProductAssemblyName, @"\(([^()]*)\)");

                if (matches.Count >= 2)
                {
                    // Only the second group decides the type; in the example above that is "sea".
                    var parsePart = matches[1].Groups[1].Value;
                    if (parsePart.Equals("sa", StringComparison.OrdinalIgnoreCase) ||
                        parsePart.Equals("sea", StringComparison.OrdinalIgnoreCase))
                    {
                        // Both "sa" and "sea" map to the same type text, so they resolve alike.
                        parsePart = "at";
                    }

                    // The text is upper-cased before this case-sensitive overload is tried, so
                    // "at" becomes "AT". Text that names no member gives Unknown, and that result
                    // is cached too.
                    _productType = Enum.TryParse(typeof(ProductType), parsePart.ToUpper(), out var productTypeParsed)
                        ? (ProductType)productTypeParsed
                        : ProductType.Unknown;
                }
                else
                {
                    _productType = ProductType.Unknown;
                }
            }

            return _productType.Value;
        }
    }

    /// <summary>
    /// Read once from the entry assembly's product attribute and cached. An empty product string is
    /// read again on the next access.
    /// </summary>
    public string ProductAssemblyName =>
        string.IsNullOrEmpty(_productAssemblyName)
            ? _productAssemblyName = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(
                    Assembly.GetEntryAssembly(), typeof(AssemblyProductAttribute), false))
                .Product
            : _productAssemblyName;

    /// <summary>
    /// Example: "Foo (nc) (at)" gives "Foo".
    /// </summary>
    public string ProductName =>
        string.IsNullOrEmpty(_productName)
            ? _productName = GetProductNameFromAssemblyName(ProductAssemblyName)
            : _productName;

    public ProductEnvironment ProductEnvironment =>
        ProductVersionHelper.GetProductEnvironment();

    public VoiceProcessingSpecialization Specialization
    {
        get
        {
            if (_specialization.HasValue)
                return _specialization.Value;

            // Check if the ProductAssemblyName contains the build configuration
            foreach (VoiceProcessingSpecialization specialization in
                     Enum.GetValues<VoiceProcessingSpecialization>())
            {
                // Each specialization is mapped to its display value, lower-cased and wrapped in
                // parentheses, then searched for in the product string ignoring case. IND looks
                // for "(nc)" and PHL for "(sea)". The first specialization in enum order that
                // matches is cached.
                if (ProductAssemblyName.Contains("(" + SpecializationToFilenameDisplay(specialization).ToString()?.ToLowerInvariant() + ")", StringComparison.OrdinalIgnoreCase))
                {
                    _specialization = specialization;
                    return specialization;
                }
            }
            // With no match the result falls back to IND and is cached, so the search runs at most
            // once per instance.
            _specialization = VoiceProcessingSpecialization.IND;
            return _specialization.Value;
        }
    }

    /// <summary>
    /// As per requirement, return default agent gender if not set
    /// </summary>
    public AgentGender AgentGender
    {
        get
        {
            // A blank stored value yields Male.
            var agentGender = RegSettings.GetValue(string.Empty, nameof(AgentGender));
            if (string.IsNullOrWhiteSpace(agentGender))
                return AgentGender.Male;

            // The stored text must be an exact member name such as the one the setter writes with
            // ToString.
            var enumValue = Enum.Parse(typeof(AgentGender), agentGender);
            return enumValue != null ? (AgentGender)enumValue : AgentGender.Male;
        }
        set => RegSettings.SetValue(value.ToString(), nameof(AgentGender));
    }

    public ProductType AgentProductPreference
    {
        get
        {
            // Kept through RegSettings' HkCu-level accessors rather than GetValue. An empty value,
            // or one that names no member, reads as Unknown.
            var preferredProductType =
                RegSettings.GetGlobalHkCuValue(string.Empty, nameof(AgentProductPreference));
            if (string.IsNullOrEmpty(preferredProductType))
                return ProductType.Unknown;
            return Enum.TryParse<ProductType>(preferredProductType, out var parsedProductType)
                ? parsedProductType
                : ProductType.Unknown;
        }
        set => RegSettings.SetGlobalHkCuValue(value.ToString(), nameof(AgentProductPreference));
    }

    /// <summary>
    /// The agent model settings are plain in-memory properties and are not written to RegSettings.
    /// The constructor seeds them, and they return to the specialization defaults with each new
    /// instance.
    /// </summary>
    public AgentVad AgentVad { get; set; }
    public AgentTao AgentTao { get; set; }

    public AudioDeviceInfo InputDevicePrimary
    {
        // Each device is stored as JSON under the property's own name. A blank entry reads as
        // null, and setting null writes the JSON literal null, which also reads back as null.
        get => GetDeserializedValue<AudioDeviceInfo>(nameof(InputDevicePrimary));
        set => SetSerializedValue(value, nameof(InputDevicePrimary));
    }

    public AudioDeviceInfo InputDeviceSecondary
    {
        get => GetDeserializedValue<AudioDeviceInfo>(nameof(InputDeviceSecondary));
        set => SetSerializedValue(value, nameof(InputDeviceSecondary));
    }

    public AudioDeviceInfo OutputDevicePrimary
    {
        get => GetDeserializedValue<AudioDeviceInfo>(nameof(OutputDevicePrimary));
        set => SetSerializedValue(value, nameof(OutputDevicePrimary));
    }

    public AudioDeviceInfo OutputDeviceSecondary
    {
        get => GetDeserializedValue<AudioDeviceInfo>(nameof(OutputDeviceSecondary));
        set => SetSerializedValue(value, nameof(OutputDeviceSecondary));
    }

    public bool IsSynthesisAuthorized
    {
        // True is passed as the first argument to GetBoolValue, the same position where GetValue
        // calls in this class pass their fallback.
        get => RegSettings.GetBoolValue(true, nameof(IsSynthesisAuthorized));
        set => RegSettings.SetBoolValue(value, nameof(IsSynthesisAuthorized));
    }

    public bool IsFeedbackSubmissionAuthorized
    {
        get => RegSettings.GetBoolValue(true, nameof(IsFeedbackSubmissionAuthorized));
        set => RegSettings.SetBoolValue(value, nameof(IsFeedbackSubmissionAuthorized));
    }

    public bool IsAutoUpdateEnabled => RegSettings.GetBoolValue(false, nameof(IsAutoUpdateEnabled));

    /// <summary>
    /// Gives the display value whose lower-case text appears in parentheses in the product string.
    /// Any specialization other than IND and PHL, VE included, maps to SA.
    /// </summary>
    public VoiceProcessingSpecializationDisplay SpecializationToFilenameDisplay(VoiceProcessingSpecialization specialization)
    {
        switch (specialization)
        {
            case VoiceProcessingSpecialization.IND:
                return VoiceProcessingSpecializationDisplay.NC;
            case VoiceProcessingSpecialization.PHL:
                return VoiceProcessingSpecializationDisplay.SEA;
            default:
                return VoiceProcessingSpecializationDisplay.SA;
        }
    }

    /// <summary>
    /// Determines, if the app is allowed to capture debug data.
    /// </summary>
    public bool DebugMode
    {
        get => RegSettings.GetBoolValue(false, nameof(DebugMode));
        set => RegSettings.SetBoolValue(value, nameof(DebugMode));
    }

    public bool AgentALC { get; set; }
    public AgentVolumeGain AgentVolumeGain { get; set; }
    
    /// <summary>
    /// Determines if the latency monitor should be enabled or disabled in the WPF Application
    /// </summary>
    public bool EnableLatencyMonitor => RegSettings.GetBoolValue(false, nameof(EnableLatencyMonitor));

    /// <summary>
    /// Dev and Pr builds share one address. Any environment not listed, production included, falls
    /// through to the last arm.
    /// </summary>
    public string ApiUrl =>
        ProductVersionHelper.GetProductEnvironment() switch
        {
            ProductEnvironment.Dev or ProductEnvironment.Pr => "https://api-dev.portal.example/",
            ProductEnvironment.Staging => "https://api-staging.portal.example/",
            ProductEnvironment.Uat => "https://api-uat.portal.example/",
            _ => "https://api.portal.example/"
        };

    public string Auth0NamespaceUrl =>
        ProductVersionHelper.GetProductEnvironment() switch
        {
            ProductEnvironment.Dev or ProductEnvironment.Pr => "https://dev.portal.example",
            ProductEnvironment.Staging => "https://staging.portal.example",
            ProductEnvironment.Uat => "https://uat.portal.example",
            _ => "https://portal.example"
        };

    public string LogsDir => GetLogsDir();

    public string AppRootPath
    {
        get
        {
            // A non-blank BUILD_ROOT environment variable overrides the application base
            // directory.
            var buildRoot = Environment.GetEnvironmentVariable("BUILD_ROOT");
            if (!string.IsNullOrWhiteSpace(buildRoot))
            {
                return buildRoot;
            }
            return AppContext.BaseDirectory;
        }
    }

    public string ModelsPath
    {
        get
        {
            // Candidates are probed in this order: beside the app, one level up, then under
            // Shared.
            var possibleModelPaths = new List<string>
            {
                Path.Combine(AppRootPath, "Models"),
                Path.Combine(AppRootPath, "..", "Models"),
                Path.Combine(AppRootPath, "Shared", "Models")
            };
            
            foreach (var path in possibleModelPaths)
            {
                if (Directory.Exists(path))
                {
                    // The path is returned with a trailing backslash, so callers can append file
                    // names directly.
                    return path + "\\";
                }
            }
            
            // If no candidate exists, the first one is returned anyway, so callers may receive a
            // folder that does not exist.
            return possibleModelPaths[0] + "\\";
        }
    }

    internal static string GetProductNameFromAssemblyName(string assemblyName)
    {
        // The name is cut at the first '(' only, and a string without one is just trimmed.
        var index = assemblyName.IndexOf('(', StringComparison.Ordinal);
        return index != -1 ? assemblyName.Substring(0, index).Trim() : assemblyName.Trim();
    }

    public static string GetLogsDir()
    {
        switch (ProductVersionHelper.GetProductEnvironment())
        {
            case ProductEnvironment.Dev:
            case ProductEnvironment.Pr:
                // Dev and Pr logs go to an extra "local" subfolder, which keeps them apart from
                // other environments' logs. Both branches end with a backslash.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Elrinex.ai", "local", "Logs") + '\\';
            default:
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Elrinex.ai", "Logs") + '\\';
        }
    }
    
    /// <summary>
    /// Determines, if the auto-feedback submission is enabled or disabled.
    /// </summary>
    public bool EnableAutoFeedback => RegSettings.GetBoolValue(true, nameof(EnableAutoFeedback));

    /// <summary>
    /// Determines, last feedback submission time in UTC. Should be DateTime.MinValue (or null) if no feedback has been submitted.
    /// </summary>
    public DateTime? TelemetryFeedbackLastSubmitTimeUtc
    {
        get
        {
            var val = RegSettings.GetValue("", nameof(TelemetryFeedbackLastSubmitTimeUtc));
            if (!string.IsNullOrEmpty(val))
            {
                // RoundtripKind keeps the Kind the "o" format recorded, so a UTC value written by
                // the setter reads back as UTC. Text that cannot be parsed gives null.
                var result = DateTime.TryParse(val, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var telFeedbackLastSubmitted);
                return !result ? null : telFeedbackLastSubmitted;
            }
            return null;
        }
        // Null is stored as an empty string, which the getter reads back as null.
        set => RegSettings.SetValue(value?.ToString("o", CultureInfo.InvariantCulture) ?? string.Empty, nameof(TelemetryFeedbackLastSubmitTimeUtc));
    }
    
    /// <summary>
    /// Determines, how long the telemetry feedback should be blocked from submitting after the last submit.
    /// </summary>
    public int TelemetryFeedbackBlockDeltaMinutes => RegSettings.GetIntValue(240, nameof(TelemetryFeedbackBlockDeltaMinutes));

    /// <summary>
    /// Determines, if the test feedback submission ocurred.
    /// </summary>
    public bool FireTestFeedbackAutoUploadEvent => RegSettings.GetBoolValue(false, nameof(FireTestFeedbackAutoUploadEvent));
    
    public int FireHeartbeatDurationMinutes => RegSettings.GetIntValue(30, nameof(FireHeartbeatDurationMinutes));
    
    internal static T GetDeserializedValue<T>(string key) where T : class
    {
        // A blank stored value returns null without calling the deserializer. Malformed JSON is
        // left to JsonSerializer to throw.
        var jsonSerializedValue = RegSettings.GetValue(string.Empty, key);
        if (string.IsNullOrWhiteSpace(jsonSerializedValue))
        {
            return null;
        }

        return JsonSerializer.Deserialize<T>(jsonSerializedValue);
    }

    internal static void SetSerializedValue<T>(T value, string key) where T : class
    {
        var jsonSerializedValue = JsonSerializer.Serialize(value);
        RegSettings.SetValue(jsonSerializedValue, key);
    }
}
