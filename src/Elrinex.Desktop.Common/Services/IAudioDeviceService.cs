/*
 * Declares the app's control of audio devices. The selected input and output devices are read-only
 * here, and callers change them through the two Set...FromViewModel methods.
 */
using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Services
{
    /// <summary>
    /// Selected input/output devices, mute state of the Elrinex devices and the input level meter.
    /// </summary>
    public interface IAudioDeviceService
    {
        bool IsElrinexMinimized { get; set; }
        AudioDeviceInfo SelectedInputDevice { get; }
        AudioDeviceInfo SelectedOutputDevice { get; }

        void ConfigureElrinexSpeakerForVolNotification();
        /// <summary>
        /// Start and stop of the input level meter are separate calls.
        /// </summary>
        void StartInputLevelTimer();
        void StopInputLevelTimer();
        void Initialize();
        void SetInputDeviceFromViewModel(AudioDeviceInfo device, bool saveDevice);
        void SetOutputDeviceFromViewModel(AudioDeviceInfo device, bool saveDevice);
        void EnsureElrinexOutputDeviceUnMuted();
        void EnsureElrinexInputDeviceUnMuted();
        /// <summary>
        /// Two of these checks ask about the Elrinex devices; the third asks about whichever input
        /// device is selected.
        /// </summary>
        bool IsElrinexMicrophoneMuted();
        bool IsElrinexSpeakerMuted();
        bool IsSelectedInputDeviceMuted();
    }
}
