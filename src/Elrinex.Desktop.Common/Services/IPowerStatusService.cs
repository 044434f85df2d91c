/*
 * Contract that reports whether the machine is plugged in and gives its battery status text.
 */
namespace Elrinex.Desktop.Common.Services
{
    public interface IPowerStatusService
    {
        bool IsEnabled { get; set; }

        bool IsPluggedIn();

        string GetBatteryStatus();

    }
}
