/*
 * Record with no members, so any two instances compare equal.
 */
namespace Elrinex.Desktop.Common.Messages
{
	public record UpdateStartedMessage;
}
