/*
 * Describes an audio device as it is stored in settings JSON, plus two computed views that are
 * left out of the JSON. DisplayName adds the "Default " prefix for the default device. IsSupported
 * is false when the name contains any listed unsupported-device string, ignoring case.
 */
using CoreAudioLib.Enums;
using Elrinex.Packages.Desktop.Shared.Extensions;
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace Elrinex.Packages.Desktop.Shared.Models;

public class AudioDeviceInfo
{
    public string DeviceId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool IsMuted { get; set; }
    public DeviceState DeviceState { get; set; }

    [JsonIgnore]
    public string DisplayName => IsDefault ? "Default " + Name : Name;

    [JsonIgnore]
    public bool IsSupported => !Strings.UnsupportedInputDevices.Any(device => Name.Contains(device, StringComparison.OrdinalIgnoreCase));
}
