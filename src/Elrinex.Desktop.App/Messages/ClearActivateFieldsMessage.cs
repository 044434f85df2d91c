/*
 * Sealed record holding one ClearInputFields flag and compared by value.
 */
namespace Elrinex.Desktop.App.Messages
{
    public sealed record ClearActivateFieldsMessage(bool ClearInputFields);
}
