/*
 * Controls and reports the master volume and mute state of one audio endpoint. Configure releases
 * any earlier endpoint, opens the endpoint volume for the new device, and subscribes the caller's
 * handler to change callbacks. It then raises one synthetic notification so the handler sees the
 * current state at once. Volume and IsMuted fall back to zero or false when no endpoint is open or
 * a call fails.
 */
using CoreAudioLib;
using CoreAudioLib.Interfaces;
using Serilog;

namespace Elrinex.Desktop.Common.Services.Impl;

/// <summary>
/// Wrapper used to control a given audio device's (speaker or microphone) volume.
/// </summary>
public class AudioDeviceVolumeWrapper : IDisposable
{
    private MMDevice? _device;
    private AudioEndpointVolume? _audioEndpointVolume;
    private AudioEndpointVolumeCallback? _volumeCallback;

    private bool _disposedValue;
    private EventHandler<AudioEndpointVolumeEventArgs>? _notificationEventHandler;

    /// <summary>
    /// Can be called again to switch devices, because Cleanup first disposes the previously held
    /// device and endpoint. The wrapper then owns the passed device and disposes it later. Any
    /// exception is logged and swallowed, leaving whatever fields were set before the failure.
    /// </summary>
    public void Configure(MMDevice? device, EventHandler<AudioEndpointVolumeEventArgs> notificationEventHandler, ILogger? logger)
    {
        try
        {
            Cleanup();

            _device = device;

            if (_device != null)
            {
                _audioEndpointVolume = AudioEndpointVolume.FromDevice(_device);

                _volumeCallback = new AudioEndpointVolumeCallback();
                // The handler is attached before registration so that callbacks arriving right
                // after registration already reach it.
                _volumeCallback.VolumeChanged += notificationEventHandler;

                _audioEndpointVolume.RegisterControlChangeNotify(_volumeCallback);

                // store the event handler, so we can fire it below manually because we noticed that the volume callback is not always being called first.
                _notificationEventHandler = notificationEventHandler;
                FireNotification();
            }
            else
            {
                logger?.Warning("AudioDeviceVolumeWrapper.Configure() Device doesn't exist");
            }
        }
        catch (Exception e)
        {
            logger?.Error("AudioDeviceVolumeWrapper.Configure() error " + e.Message);
        }
    }

    public float Volume
    {
        get
        {
            try
            {
                // Yields 0 both when no endpoint is open and when the read throws, so callers
                // cannot tell a silent endpoint from a failure.
                return _audioEndpointVolume?.GetMasterVolumeLevelScalar() ?? 0.0f;
            }
            catch
            {
                return 0.0f;
            }
        }
        set
        {
            try
            {
                _audioEndpointVolume?.SetMasterVolumeLevelScalar(value, Guid.Empty);
            }
            catch
            {
            }
        }
    }

    public bool IsMuted
    {
        get
        {
            try
            {
                return _audioEndpointVolume?.IsMuted ?? false;
            }
            catch
            {
                return false;
            }
        }
        set
        {
            try
            {
                if (_audioEndpointVolume != null)
                    _audioEndpointVolume.IsMuted = value;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Manually fire a notification event.
    /// </summary>
    public void FireNotification()
    {
        // The synthetic event carries no per-channel data (zero channels, null pointer) and reads
        // the master level and mute state now; a muted endpoint gives Muted = 1.
        _notificationEventHandler?.Invoke(this, new AudioEndpointVolumeEventArgs(
            new AudioVolumeNotificationData
            {
                EventContext = Guid.Empty,
                ChannelVolumes = IntPtr.Zero,
                Channels = 0,
                MasterVolume = this.Volume,
                Muted = (uint)(this.IsMuted ? 1 : 0),
            }));
    }

    protected virtual void Dispose(bool disposing)
    {
        // The flag makes every Dispose call after the first do nothing.
        if (!_disposedValue)
        {
            if (disposing)
            {
                Cleanup();
            }

            _disposedValue = true;
        }
    }

    private void Cleanup()
    {
        // The stored handler is left set, so FireNotification after Cleanup still calls it,
        // reporting volume 0 and unmuted.
        _device?.Dispose();
        _device = null;

        _audioEndpointVolume?.Dispose();
        _audioEndpointVolume = null;

        _volumeCallback = null;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
