/*
 * Sealed record wrapping a single AgentGender value; no type can derive from it.
 */
using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Messages
{
	public sealed record SetAgentGenderMessage(AgentGender AgentGender);
}
