/*
 * Sealed positional record whose only value is an AutoUpdateTriggerReason, compared by value.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

public sealed record AutoUpdateTriggerEvent(AutoUpdateTriggerReason Reason);
