/*
 * Immutable record holding one message string, compared by value.
 */
namespace Elrinex.Desktop.App.ViewModels;

public sealed record DoNotShowCompatibilityMessagesEvent(string Message);
