/*
 * Polls the Windows power status every ten seconds on the dispatcher thread and sends a
 * BatteryStatusMessage carrying the plugged-in state whenever the battery status text changes.
 * Turning IsEnabled on sends the current state immediately before the timer starts.
 */
using CommunityToolkit.Mvvm.Messaging;
using Elrinex.Desktop.Common.Messages;
using System;
using System.Windows.Threading;
using Windows.Win32;
using Windows.Win32.System.Power;

namespace Elrinex.Desktop.Common.Services.Impl;

public class PowerStatusService : IPowerStatusService
{
    private readonly IMessenger _messenger;
    private readonly DispatcherTimer _timer;
    private bool _isEnabled;
    private string _oldStatus = string.Empty;

    public PowerStatusService(IMessenger messenger)
    {
        _messenger = messenger;
        // A DispatcherTimer raises Tick on the dispatcher thread it was created on.
        _timer = new DispatcherTimer {Interval = TimeSpan.FromSeconds(10)};
        _timer.Tick += Timer_Tick;
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            _isEnabled = value;
            if (_isEnabled)
            {
                _messenger.Send(new BatteryStatusMessage(IsPluggedIn()));
                _timer.Start();
            }
            else
            {
                _timer.Stop();
            }
        }
    }

    public bool IsPluggedIn()
    {
        if (PInvoke.GetSystemPowerStatus(out var powerStatus))
        {
            // Counts as plugged in when AC power is online, when the battery state is unknown, or
            // when the flag equals 8, the charging bit of SYSTEM_POWER_STATUS; a failed
            // GetSystemPowerStatus call returns false.
            if (powerStatus.ACLineStatus == 1 || (BatteryFlag)powerStatus.BatteryFlag == BatteryFlag.Unknown || powerStatus.BatteryFlag == 8)
            {
                return true;
            }
        }

        return false;
    }

    public string GetBatteryStatus()
    {
        if (PInvoke.GetSystemPowerStatus(out var powerStatus))
        {
            if (powerStatus.ACLineStatus == 1)
            {
                return "Plugged In";
            }

            // On battery the text is the masked level flag, so a change between levels such as
            // High and Low also triggers a message.
            return GetBatteryFlagString((BatteryFlag)powerStatus.BatteryFlag);
        }

        return "Unknown";
    }

    private static string GetBatteryFlagString(BatteryFlag batteryFlag)
    {
        if (batteryFlag == BatteryFlag.Unknown)
        {
            return "Unknown";
        }

        // Keeps only the three level bits, so for example High combined with the charging bit
        // becomes "High".
        batteryFlag &= (BatteryFlag.High | BatteryFlag.Low | BatteryFlag.Critical);
        return batteryFlag.ToString();
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        var status = GetBatteryStatus();
        // _oldStatus starts empty and this method never returns an empty string, so the first tick
        // after enabling always sends, even though enabling has already sent one.
        if (status != _oldStatus)
        {
            _messenger.Send(new BatteryStatusMessage(IsPluggedIn()));
            _oldStatus = status;
        }
    }
}
