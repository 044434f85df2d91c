using System.Threading;

namespace Elrinex.Desktop.Common.Services;

/// <summary>
/// Runs an action once, a delay after the last of a burst of <see cref="Invoke"/> calls, on a thread-pool thread.
/// </summary>
public class Debouncer : IDisposable
{
    private readonly object _lock = new();
    private readonly TimeSpan _delay;
    private readonly Action _action;
    private readonly Timer _timer;
    private bool _disposed;

    public Debouncer(TimeSpan delay, Action action)
    {
        _delay = delay;
        _action = action;
        // The timer is created stopped, with no due time and no period, so nothing runs until the
        // first Invoke arms it.
        _timer = new Timer(OnTimerElapsed, null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// (Re)starts the delay; the action runs when no further call comes within it.
    /// </summary>
    public void Invoke()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            // An infinite period makes the timer one-shot. Each call pushes the run back by the
            // full delay: with 500 ms, calls at 0 and 200 ms give one run at 700 ms.
            _timer.Change(_delay, Timeout.InfiniteTimeSpan);
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _timer.Dispose();
        }
    }

    private void OnTimerElapsed(object? state)
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
        }

        // The action runs outside the lock, so a slow action does not hold up Invoke or Dispose.
        _action();
    }
}
