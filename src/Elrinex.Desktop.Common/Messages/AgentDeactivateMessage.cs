namespace Elrinex.Desktop.Common.Messages;

/// <summary>
/// For example, when the account is removed or on other occasions where the client should stop working.
/// </summary>
public sealed record AgentDeactivateMessage;
