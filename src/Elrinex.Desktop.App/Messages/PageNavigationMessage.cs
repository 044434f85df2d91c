/*
 * Record holding one PageNavigationTarget as Target, compared by value like any record.
 */
using Elrinex.Desktop.App.ViewModels;

namespace Elrinex.Desktop.App.Messages
{
    public record PageNavigationMessage(PageNavigationTarget Target);
}
