/*
 * An empty sealed record: its type alone is the signal, and all instances compare equal.
 */
namespace Elrinex.Desktop.Common.Messages;
public sealed record BringMainWindowToFocusMessage;
