namespace Elrinex.Desktop.Common.Models.Telemetry.Events
{
    #region Elrinex Events
    /// <summary>
    /// Telemetry event that is tracked when <see cref="Enable"/> method throws an exception and Elrinex could not be enabled.
    /// </summary>
    /// <param name="Reason">Reason why enabling failed.</param>
    public sealed record ElrinexEnableFailedExceptionEvent(string Reason);

    /// <summary>
    /// Telemetry event fired when microphone is the default capture device.
    /// </summary>
    public record ElrinexMicrophoneIsDefaultCaptureDeviceEvent;

    /// <summary>
    /// Telemetry event fired when speaker is the default render device.
    /// </summary>
    public record ElrinexSpeakerIsDefaultRenderDeviceEvent;
    #endregion



    #region Other Telemetry Events

    /// <summary>
    /// Screen lock event.
    /// </summary>
    public sealed record ScreenLockEvent;

    /// <summary>
    /// Screen unlock event.
    /// </summary>
    public sealed record ScreenUnlockEvent;

    /// <summary>
    /// Telemetry event when single sign on fails.
    /// </summary>
    public sealed record SingleSignOnFailedExceptionEvent;

    /// <summary>
    /// Telemetry event fired when test feedback is uploaded automatically.
    /// </summary>
    public record TestFeedbackAutoUploadEvent;

    /// <summary>
    /// Telemetry event fired when device is plugged in.
    /// </summary>
    /// <param name="DeviceName">Name of the device.</param>
    /// <param name="DeviceId">Id of the device.</param>
    public sealed record UsbDeviceFoundEvent(string DeviceName, string DeviceId);

    /// <summary>
    /// Telemetry event carrying the user's volume data.
    /// </summary>
    /// <param name="Zero">Count for zero volume.</param>
    /// <param name="LessThan10">Count for volume less than 10.</param>
    /// <param name="LessThan20">Count for volume less than 20.</param>
    /// <param name="GreaterThan80">Count for volume greater than 80.</param>
    /// <param name="GreaterThan90">Count for volume greater than 90.</param>
    public sealed record UserVolumeDataEvent(int Zero, int LessThan10, int LessThan20, int GreaterThan80, int GreaterThan90);

    /// <summary>
    /// Telemetry event fired when VAD is selected.
    /// </summary>
    /// <param name="AgentVad">Selected VAD.</param>
    public sealed record VadSelectedEvent(string AgentVad);

    /// <summary>
    /// Telemetry event fired when user selects voice.
    /// </summary>
    /// <param name="VoiceType">Selected voice type.</param>
    public sealed record VoiceSelectedEvent(string VoiceType);

    /// <summary>
    /// Telemetry event fired when user selects volume gain.
    /// </summary>
    /// <param name="VolumeGain">Selected volume gain.</param>
    public sealed record VolGainSelectedEvent(string VolumeGain);
    #endregion
}
