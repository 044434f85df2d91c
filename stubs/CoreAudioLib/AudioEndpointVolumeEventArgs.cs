// Stand-in for CoreAudioLib.AudioEndpointVolumeEventArgs (an IAudioEndpointVolumeCallback::OnNotify notification).
namespace CoreAudioLib;

public class AudioEndpointVolumeEventArgs : EventArgs
{
    public AudioEndpointVolumeEventArgs(AudioVolumeNotificationData notificationData)
    {
    }
}
