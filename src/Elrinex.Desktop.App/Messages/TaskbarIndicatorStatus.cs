/*
 * Two states for a taskbar indicator: none or red.
 */
namespace Elrinex.Desktop.App.Messages
{
    public enum TaskbarIndicatorStatus
    {
        None = 0,
        Red = 1,
    }
}
