/*
 * Immutable positional record holding one DefaultSpeakerAction value; it is unsealed, so it can be
 * inherited.
 */
namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

public record AutoConfigureElrinexAsDefaultSpeakerEvent(DefaultSpeakerAction Action);
