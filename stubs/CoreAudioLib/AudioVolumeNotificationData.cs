// Stand-in for CoreAudioLib.AudioVolumeNotificationData (the AUDIO_VOLUME_NOTIFICATION_DATA structure).
namespace CoreAudioLib;

public struct AudioVolumeNotificationData
{
    public Guid EventContext;
    public uint Muted;
    public float MasterVolume;
    public uint Channels;
    public IntPtr ChannelVolumes;
}
