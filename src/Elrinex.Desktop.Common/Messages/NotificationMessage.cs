/*
 * Wraps one string; record equality compares that string by value, so identical texts give equal
 * messages.
 */
namespace Elrinex.Desktop.Common.Messages;
public record NotificationMessage(string Message);
