/*
 * Sealed record that wraps a single AgentInfo value and compares by value.
 */
using Elrinex.Desktop.Common.Models.Agent;

namespace Elrinex.Desktop.App.Messages
{
    public sealed record AgentUpdatedMessage(AgentInfo UpdatedAgent);
}
