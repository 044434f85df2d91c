/*
 * Describes one audio endpoint for display and for JSON. Identity rests on DeviceId alone, and
 * IsSupported filters devices by name against lists of unsupported input and output devices.
 */
using CoreAudioLib.Enums;
using System;
using System.Linq;
using Elrinex.Desktop.Common.Helpers;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models;

public class AudioDeviceInfo
{
    /// <summary>
    /// This should be unique for each audio device in the system
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DeviceDescription { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool IsMuted { get; set; }
    public DeviceState DeviceState { get; set; }
    /// <summary>
    /// Not serialized, so a deserialized instance keeps the enum's default value, and that value
    /// decides which list IsSupported checks.
    /// </summary>
    [JsonIgnore]
    public DeviceType DeviceType { get; set; }

    //  Value for UI displaying
    [JsonIgnore]
    public string DisplayName => IsDefault ? "Default " + Name : Name;

    [JsonIgnore]
    public bool IsSupported
    {
        // Matching is a case-insensitive substring test: if a list held "virtual", a device named
        // "My Virtual Mic" would be reported as unsupported.
        get
        {
            // Any device that is not a playback (output) device is checked against the input list
            if (DeviceType != DeviceType.Speaker)
                return !AppStringConstants.UnsupportedInputDevices.Any(device => Name.Contains(device, StringComparison.OrdinalIgnoreCase));
            return !AppStringConstants.UnsupportedOutputDevices.Any(device => Name.Contains(device, StringComparison.OrdinalIgnoreCase));
        }
    }

    public override string ToString()
    {
        return $"AudioDeviceInfo -> DeviceId({DeviceId}) Name({Name}) IsDefault({IsDefault}) IsMuted({IsMuted}) DeviceState({DeviceState})";
    }

    /// <summary>
    /// Two instances are equal when their DeviceId strings match exactly; Name, state and every
    /// other field are ignored.
    /// </summary>
    public override bool Equals(object? obj)
    {
        AudioDeviceInfo? adi = obj as AudioDeviceInfo;
        if (adi == null)
            return false;

        return DeviceId == adi.DeviceId;
    }

    public override int GetHashCode()
    {
        // Ids that are equal under the ordinal comparison in Equals always produce the same hash,
        // because ordinal-equal strings also match when case is ignored.
        return StringComparer.OrdinalIgnoreCase.GetHashCode(DeviceId);
    }

    /// <summary>
    /// object.Equals handles nulls first: two nulls compare equal, a single null compares unequal,
    /// and otherwise the Equals override above decides.
    /// </summary>
    public static bool operator ==(AudioDeviceInfo? left, AudioDeviceInfo? right) =>
        Equals(left, right);

    public static bool operator !=(AudioDeviceInfo? left, AudioDeviceInfo? right) =>
        !Equals(left, right);
}
