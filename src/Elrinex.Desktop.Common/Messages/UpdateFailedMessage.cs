/*
 * Record carrying the text of an update failure in one ErrorText string.
 */
namespace Elrinex.Desktop.Common.Messages
{
	public record UpdateFailedMessage(string ErrorText);
}
