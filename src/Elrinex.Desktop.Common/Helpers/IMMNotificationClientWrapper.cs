/*
 * Contract for a disposable source of audio device notifications, raising events for device state
 * changes and default-device changes.
 */
using CoreAudioLib;
using System;

namespace Elrinex.Desktop.Common.Helpers
{
    public interface IMMNotificationClientWrapper : IDisposable
    {
        event EventHandler<DeviceStateChangedEventArgs> DeviceStateChanged;
        event EventHandler<DefaultDeviceChangedEventArgs> DefaultDeviceChanged;
    }
}
