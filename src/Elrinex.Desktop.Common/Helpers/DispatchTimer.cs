using System.Threading;

namespace Elrinex.Desktop.Common.Helpers;

/// <summary>
/// Periodic timer: raises <see cref="Tick"/> on a thread-pool thread every interval while enabled.
/// The callback given to the constructor is subscribed to <see cref="Tick"/>.
/// </summary>
public class DispatchTimer : IDisposable
{
    private readonly object _lock = new();
    private readonly TimeSpan _interval;
    private readonly Timer _timer;
    private bool _isEnabled;
    private bool _disposed;

    public DispatchTimer(TimeSpan interval, EventHandler callback, bool autoStart = true)
    {
        _interval = interval;
        Tick += callback;
        // The timer is created stopped, with an infinite due time and period; Start sets both.
        _timer = new Timer(OnTimerElapsed, null, Timeout.Infinite, Timeout.Infinite);

        if (autoStart)
        {
            Start();
        }
    }

    public event EventHandler? Tick;

    public bool IsEnabled
    {
        get
        {
            lock (_lock)
            {
                return _isEnabled;
            }
        }
    }

    /// <summary>
    /// Starts the timer; the first tick comes one interval from now (also when the timer was already running).
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            // Due time and period are both the interval, so a call while running restarts the
            // countdown from now.
            _timer.Change(_interval, _interval);
            _isEnabled = true;
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            _isEnabled = false;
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

            // After this, Start and Stop return early, so a disposed timer can't be restarted.
            _disposed = true;
            _isEnabled = false;
            _timer.Dispose();
        }
    }

    private void OnTimerElapsed(object? state)
    {
        // A callback that was already queued when Stop or Dispose ran is dropped here.
        if (!IsEnabled)
        {
            return;
        }

        // The event is raised outside the lock, so a handler may call Start or Stop. Ticks can
        // overlap when a handler runs longer than the interval.
        Tick?.Invoke(this, EventArgs.Empty);
    }
}
