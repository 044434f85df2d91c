/*
 * Supplies the current UTC time as DateTime and DateTimeOffset, and both setters throw
 * InvalidOperationException.
 */
namespace Elrinex.Desktop.Common.Services.Impl;

public class DateTimeService : IDateTimeService
{
    public DateTime UtcNow
    {
        get => DateTime.UtcNow;
        set => throw new InvalidOperationException();
    }

    public DateTimeOffset UtcNowOffset
    {
        get => DateTimeOffset.UtcNow;
        set => throw new InvalidOperationException();
    }
}
