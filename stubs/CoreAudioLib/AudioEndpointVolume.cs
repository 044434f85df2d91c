// Stand-in for CoreAudioLib.AudioEndpointVolume (the IAudioEndpointVolume of an endpoint).
// It holds the level and mute state set on it and notifies the registered callbacks when either changes.
using CoreAudioLib.Interfaces;

namespace CoreAudioLib;

public class AudioEndpointVolume : IDisposable
{
    private readonly object _sync = new();
    private readonly List<AudioEndpointVolumeCallback> _callbacks = [];
    private float _masterVolumeLevelScalar = 1.0f;
    private bool _isMuted;

    private AudioEndpointVolume()
    {
    }

    /// <summary>
    /// The device is ignored: each volume starts at 1.0 and unmuted, where Core Audio reports the
    /// endpoint's own level and mute.
    /// </summary>
    public static AudioEndpointVolume FromDevice(MMDevice device) => new();

    public bool IsMuted
    {
        get
        {
            lock (_sync)
            {
                return _isMuted;
            }
        }
        set
        {
            lock (_sync)
            {
                if (_isMuted == value)
                {
                    return;
                }

                _isMuted = value;
            }

            Notify(Guid.Empty);
        }
    }

    public float GetMasterVolumeLevelScalar()
    {
        lock (_sync)
        {
            return _masterVolumeLevelScalar;
        }
    }

    public void SetMasterVolumeLevelScalar(float level, Guid eventContext)
    {
        lock (_sync)
        {
            if (_masterVolumeLevelScalar == level)
            {
                return;
            }

            _masterVolumeLevelScalar = level;
        }

        Notify(eventContext);
    }

    public void RegisterControlChangeNotify(AudioEndpointVolumeCallback callback)
    {
        lock (_sync)
        {
            _callbacks.Add(callback);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _callbacks.Clear();
        }

        GC.SuppressFinalize(this);
    }

    private void Notify(Guid eventContext)
    {
        AudioEndpointVolumeCallback[] callbacks;
        AudioVolumeNotificationData data;
        lock (_sync)
        {
            callbacks = [.. _callbacks];
            // Channels is 0 with no channel volumes, whereas Core Audio fills in each channel's
            // level.
            data = new AudioVolumeNotificationData
            {
                EventContext = eventContext,
                Muted = _isMuted ? 1u : 0u,
                MasterVolume = _masterVolumeLevelScalar,
                Channels = 0,
                ChannelVolumes = IntPtr.Zero
            };
        }

        foreach (var callback in callbacks)
        {
            callback.OnNotify(data);
        }
    }
}
