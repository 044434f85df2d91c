/*
 * Record pairing a VolumeNotificationDeviceType with a float Volume level and an IsMuted flag.
 */
using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Messages
{
	public record VolumeNotificationMessage(VolumeNotificationDeviceType DeviceType, float Volume, bool IsMuted);
}
