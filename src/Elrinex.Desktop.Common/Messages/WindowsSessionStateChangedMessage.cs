using Microsoft.Win32;

namespace Elrinex.Desktop.Common.Messages;

/// <summary>
/// The Windows session was switched (e.g. unlocked).
/// </summary>
/// <param name="Reason">The session switch reason.</param>
public sealed record WindowsSessionStateChangedMessage(SessionSwitchReason Reason);
