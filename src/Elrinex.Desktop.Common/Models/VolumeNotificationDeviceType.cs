namespace Elrinex.Desktop.Common.Models;

/// <summary>
/// The endpoint a <see cref="Messages.VolumeNotificationMessage"/> reports on.
/// </summary>
public enum VolumeNotificationDeviceType
{
    /// <summary>
    /// ElrinexMic is the zero value and therefore the default of an unset type.
    /// </summary>
    ElrinexMic,
    ElrinexSpeaker,
    SelectedInputDevice
}
