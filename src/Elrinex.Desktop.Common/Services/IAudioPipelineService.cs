namespace Elrinex.Desktop.Common.Services
{
    /// <summary>
    /// Starts, stops and restarts the voice-processing audio pipeline.
    /// </summary>
    public interface IAudioPipelineService
    {
        bool IsAudioPipelineRunning { get; }
        bool IsLatencyMonitoringEnabled { get; set; }
        bool IsSynthesisEnabled { get; set; }
        /// <summary>
        /// Incoming synthesis has both an ability flag and an enabled flag, each settable on its
        /// own.
        /// </summary>
        bool IsIncomingSynthesisAbilityEnabled { get; set; }
        bool IsIncomingSynthesisEnabled { get; set; }

        /// <summary>
        /// Restart and Stop are the only controls; IsAudioPipelineRunning reports the result.
        /// </summary>
        void Restart();
        void Stop();
    }
}
