namespace Elrinex.Desktop.Common.Messages;

/// <summary>
/// The client should go through the prelogin stage again.
/// </summary>
public sealed record AgentLoginExpiredMessage(ExpiryReason Reason);

/// <summary>
/// The login expiration reason.
/// </summary>
public enum ExpiryReason
{
    Unknown,
    Password,
    Subscription,
    Disabled, // agent disabled (heartbeat)
    SessionExpired, // backend asks for re-authentication (heartbeat)
    TimeOut, // backend unreachable for too long (heartbeat)
    TokenUnavailable, // synthesis requested without an authorized agent
    UserDisabled, // backend answered Forbidden for a disabled agent
    UserNotFound, // backend answered NotFound for a disabled agent
    LoggedInOnOtherMachine
}
