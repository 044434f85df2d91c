/*
 * Record that carries the selected input device's AudioDeviceInfo as its only value.
 */
using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.App.Messages
{
    public record InputDeviceChangedMessage(AudioDeviceInfo SelectedInputDevice);
}
