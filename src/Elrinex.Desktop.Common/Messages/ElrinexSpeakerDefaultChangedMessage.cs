/*
 * Immutable record carrying one flag, IsElrinexSpeakerDefault, compared by value.
 */
namespace Elrinex.Desktop.Common.Messages
{
	public record ElrinexSpeakerDefaultChangedMessage(bool IsElrinexSpeakerDefault);
}
