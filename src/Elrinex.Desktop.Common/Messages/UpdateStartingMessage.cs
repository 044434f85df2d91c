/*
 * Record carrying the System.Version of the update that is starting.
 */
using System;

using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Messages
{
	public record UpdateStartingMessage(Version Version);
}
