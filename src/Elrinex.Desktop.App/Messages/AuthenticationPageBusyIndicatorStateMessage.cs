/*
 * Carries a visibility flag; if CallerName is omitted, the compiler fills in the calling member's
 * name.
 */
using System.Runtime.CompilerServices;

namespace Elrinex.Desktop.App.Messages
{
    public sealed record AuthenticationPageBusyIndicatorStateMessage(bool IsVisible, [CallerMemberName] string CallerName = "");
}
