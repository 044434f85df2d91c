/*
 * Record reporting how an update download ended: cancellation flag, error text and a DownloadTime
 * timestamp.
 */
using System;

using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Messages
{
	public record UpdateDownloadCompleteMessage(bool IsCancelled, string ErrorMessage, DateTime DownloadTime);
}
