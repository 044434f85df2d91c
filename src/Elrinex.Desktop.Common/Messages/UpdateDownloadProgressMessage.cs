/*
 * Record reporting update download progress as a double percentage and a long received-byte count.
 */
using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Messages
{
	public record UpdateDownloadProgressMessage(double ProgressPercentage, long ReceivedBytesSize);
}
