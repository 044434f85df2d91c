/*
 * Immutable record carrying one flag, IsElrinexMicrophoneDefault, compared by value.
 */
namespace Elrinex.Desktop.Common.Messages
{
	public record ElrinexMicrophoneDefaultChangedMessage(bool IsElrinexMicrophoneDefault);
}
