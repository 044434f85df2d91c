using Elrinex.Desktop.Common.Models.Agent;

namespace Elrinex.Desktop.Common.Messages;

/// <summary>
/// Represents a message indicating that a configuration has changed.
/// </summary>
/// <param name="AppConfig">The new app config.</param>
/// <param name="IsCached">Determines whether the app config was loaded from cache.</param>
public sealed record AppConfigChangedMessage(AppConfig AppConfig, bool IsCached = false);
