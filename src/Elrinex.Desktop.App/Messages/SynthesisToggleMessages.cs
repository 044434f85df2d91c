/*
 * Three records carry synthesis toggle states; the two changed messages also pair each state with
 * a flag for whether toggling is allowed.
 */
using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.App.Messages
{
    public record ToggleSynthesisMessage(bool IsSynthesisEnabled);
    /// <summary>
    /// Both changed messages set SynthesisContext to Undefined when it is omitted.
    /// </summary>
    public record IncomingSynthesisToggleChangedMessage(bool IsIncomingSynthesisEnabled, bool IsIncomingSynthesisAbilityEnabled, SynthesisContext SynthesisContext = SynthesisContext.Undefined);
    public record SynthesisToggleChangedMessage(bool IsSynthesisEnabled, bool IsToggleAbilityEnabled, SynthesisContext SynthesisContext = SynthesisContext.Undefined);
}
