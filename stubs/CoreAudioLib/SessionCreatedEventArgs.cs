// Stand-in for CoreAudioLib.SessionCreatedEventArgs (IAudioSessionNotification::OnSessionCreated).
namespace CoreAudioLib;

public class SessionCreatedEventArgs : EventArgs
{
}
