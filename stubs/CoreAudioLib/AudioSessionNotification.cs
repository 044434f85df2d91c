// Stand-in for CoreAudioLib.AudioSessionNotification (an IAudioSessionNotification client for AudioSessionManager2).
namespace CoreAudioLib;

public class AudioSessionNotification
{
}
