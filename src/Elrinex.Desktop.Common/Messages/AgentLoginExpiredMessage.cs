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
    /// <summary>
    /// First member, so it is the default value.
    /// </summary>
    Unknown,
    Password,
    Subscription,
    Disabled,
    SessionExpired,
    TimeOut,
    TokenUnavailable,
    UserDisabled,
    UserNotFound,
    LoggedInOnOtherMachine
}
