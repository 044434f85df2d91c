using CoreAudioLib.Enums;
using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Messages;

/// <summary>
/// Represents a message indicating that an audio session was disconnected.
/// </summary>
/// <param name="SessionEventsHandler">The audio session that was disconnected.</param>
/// <param name="DisconnectReason">The reason that the audio session was disconnected.</param>
public record AudioSessionDisconnectedMessage(AudioSessionEventsHandler SessionEventsHandler, AudioSessionDisconnectReason DisconnectReason);
