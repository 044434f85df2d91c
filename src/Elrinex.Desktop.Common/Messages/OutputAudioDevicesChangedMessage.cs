/*
 * Same shape as InputAudioDevicesChangedMessage but a distinct type, so a message of one record
 * type never equals one of the other.
 */
using Elrinex.Desktop.Common.Models;
using System.Collections.Generic;

namespace Elrinex.Desktop.Common.Messages;
public record OutputAudioDevicesChangedMessage(IEnumerable<AudioDeviceInfo> AudioDevices, AudioDeviceInfo SelectedDeviceInfo);
