using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Messages;

/// <summary>
/// Represents a message indicating that an audio session was created.
/// </summary>
/// <param name="SessionEventsHandler">The audio session that was created.</param>
public record AudioSessionCreatedMessage(AudioSessionEventsHandler SessionEventsHandler);
