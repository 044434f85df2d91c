// Stand-in for CoreAudioLib.Interfaces.AudioEndpointVolumeCallback (an IAudioEndpointVolumeCallback implementation).
namespace CoreAudioLib.Interfaces;

public class AudioEndpointVolumeCallback
{
    public event EventHandler<AudioEndpointVolumeEventArgs>? VolumeChanged;

    /// <summary>Called by the endpoint volume it is registered with when its level or mute state changes.</summary>
    internal void OnNotify(AudioVolumeNotificationData data)
    {
        VolumeChanged?.Invoke(this, new AudioEndpointVolumeEventArgs(data));
    }
}
