using CoreAudioLib.Enums;

namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Logged when the state of an audio session that was previously in <see cref="AudioSessionState.AudioSessionStateActive"/> changes to a non-active state.
/// </summary>
/// <param name="SessionId">The unique identifier of the audio session.</param>
/// <param name="ProcessName">The name of the process that is currently using the device.</param>
/// <param name="State">The state of the audio session.</param>
/// <param name="DisconnectReason">The reason the audio session has been disconnected.</param>
public record AudioSessionStateDisconnectedEvent(
    string SessionId,
    string ProcessName,
    AudioSessionState State,
    AudioSessionDisconnectReason DisconnectReason);
