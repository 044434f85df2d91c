namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Defines the agent logout event data being sent to the backend
/// </summary>
public sealed record AgentLogoutEvent(
    string WorkspaceKey,
    string LoginId,
    string Reason);
