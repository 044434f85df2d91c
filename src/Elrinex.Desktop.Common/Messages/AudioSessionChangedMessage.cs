using CoreAudioLib.Enums;
using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Messages;

/// <summary>
/// Represents a message indicating that the audio session has changed.
/// </summary>
/// <param name="SessionEventsHandler">The audio session that changed.</param>
/// <param name="State">The new state of the audio session.</param>
public record AudioSessionChangedMessage(AudioSessionEventsHandler SessionEventsHandler, AudioSessionState State);
