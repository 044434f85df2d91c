/*
 * Carries a single CompatibilityState; two messages are equal exactly when their states are equal.
 */
using Elrinex.Desktop.Common.Models.Compatibility;

namespace Elrinex.Desktop.Common.Messages;
public sealed record CompatibilityStateChangedMessage(CompatibilityState State);
