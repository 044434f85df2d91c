// Stand-in for CoreAudioLib.AudioMeterInformation (the IAudioMeterInformation peak meter of an endpoint).
// No audio flows through the stand-in, so the meter reads silence.
namespace CoreAudioLib;

public class AudioMeterInformation : IDisposable
{
    private AudioMeterInformation()
    {
    }

    /// <summary>
    /// This stub ignores the device and always reads 0.
    /// </summary>
    public static AudioMeterInformation FromDevice(MMDevice device) => new();

    /// <summary>Peak sample value, 0.0 (silence) to 1.0.</summary>
    public float GetPeakValue() => 0.0f;

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
