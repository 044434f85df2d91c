/*
 * Wraps a CoreAudioLib MMNotificationClient, re-raises its device-state and default-device events
 * as this object's own events, and disposes the inner client once.
 */
using CoreAudioLib;
using Elrinex.Desktop.Common.Helpers;

namespace Elrinex.Desktop.Common.Services.Impl;

public class MMNotificationClientWrapper : IMMNotificationClientWrapper, IDisposable
{
    private bool _disposedValue;
    private readonly MMNotificationClient _notificationClient = new();
    public event EventHandler<DeviceStateChangedEventArgs>? DeviceStateChanged;
    public event EventHandler<DefaultDeviceChangedEventArgs>? DefaultDeviceChanged;

    public MMNotificationClientWrapper()
    {
        _notificationClient.DefaultDeviceChanged += OnDefaultDeviceChanged;
        _notificationClient.DeviceStateChanged += OnDeviceStateChanged;
    }

    private void OnDeviceStateChanged(object? sender, DeviceStateChangedEventArgs e)
    {
        // The inner client's sender is passed on unchanged, so handlers see that client rather
        // than this wrapper.
        DeviceStateChanged?.Invoke(sender, e);
    }

    private void OnDefaultDeviceChanged(object? sender, DefaultDeviceChangedEventArgs e)
    {
        DefaultDeviceChanged?.Invoke(sender, e);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The flag makes every Dispose call after the first do nothing.
        if (!_disposedValue)
        {
            if (disposing)
            {
                _notificationClient.Dispose();
            }
            _disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
