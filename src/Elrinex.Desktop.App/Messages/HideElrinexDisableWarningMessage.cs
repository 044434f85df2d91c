/*
 * Record without members whose type alone conveys meaning; every instance compares equal.
 */
namespace Elrinex.Desktop.App.Messages
{
    public sealed record HideElrinexDisableWarningMessage()
    {
    }
}
