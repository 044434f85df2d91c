/*
 * A record pairing a taskbar indicator status with its tooltip text, sent as a message.
 */
namespace Elrinex.Desktop.App.Messages;

public record UpdateTaskbarIndicatorMessage(
    TaskbarIndicatorStatus Status, 
    string ToolTip);
