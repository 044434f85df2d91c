/*
 * Raises TimerTicked repeatedly on a background task, with waits that lengthen from about one
 * minute to about thirty. StartTimer makes sure a usable CancellationTokenSource exists and
 * launches RunTimer after a 2 s pause. StopTimer cancels that source and rewinds the schedule, and
 * a later StartTimer replaces the cancelled source. The interval index and token source are shared
 * between these calls.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Elrinex.Desktop.Common.Services.Impl;

public class OfflineActivationTimerService : IOfflineActivationTimerService
{
    private readonly ILogger _logger;
    /// <summary>
    /// Minutes to wait before each following tick. The index advances once per completed wait and
    /// stays on the last entry.
    /// </summary>
    private readonly int[] _intervalsInMinutes = { 1, 1, 2, 2, 2, 5, 5, 10, 15, 30 };
    private int _currentIntervalIndex;
    private Random _random = new();
    private CancellationTokenSource? _cts;
    private bool _isTimerRunning;
    private bool _disposed;

    public OfflineActivationTimerService(ILogger logger)
    {
        _logger = logger;
        _cts = new CancellationTokenSource();
    }

    public event EventHandler TimerTicked;
    public bool IsTimerRunning => _isTimerRunning;

    public void StartTimer()
    {
        _logger.Information("OfflineActivationTimerService.StartTimer() Starting the timer");
        // A cancelled source stays cancelled, so after StopTimer a new one is made.
        if (_cts == null || _cts.IsCancellationRequested)
        {
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
        }

        Task.Run(async () =>
        {
            // Launch the timer async. Otherwise, the RunTimer will be called synchronously and block the caller thread
            await Task.Delay(2000);
            await RunTimer();
        });
    }

    public void StopTimer()
    {
        _logger.Information("OfflineActivationTimerService.StopTimer() Stopping the timer");
        _cts?.Cancel();
        _currentIntervalIndex = 0;
    }

    private async Task RunTimer()
    {
        try
        {
            while (_cts is { Token.IsCancellationRequested: false })
            {
                // The first tick fires as soon as the loop starts, before any wait.
                TimerTicked?.Invoke(this, EventArgs.Empty);

                // Example: at index 0 this gives 60 s plus 0–60 s of jitter, which is 60000–120000
                // ms; at the last index it is 1800–1860 s.
                var delay = (_intervalsInMinutes[_currentIntervalIndex] * 60 + _random.Next(0, 61)) * 1000; // in milliseconds
                _logger.Information($"OfflineActivationTimerService.RunTimer() Next delay = {delay/1000}s. IsCancellationRequested = {_cts.Token.IsCancellationRequested}");
                try
                {
                    _isTimerRunning = true;
                    await Task.Delay(delay, _cts.Token);
                }
                catch (TaskCanceledException)
                {
                    // Cancellation during the wait ends the loop before the index advances, so the
                    // reset done by StopTimer holds.
                    _logger.Information("Timer was canceled.");
                    _isTimerRunning = false;
                    break;
                }

                // Update interval index to next one, but don't exceed the last interval
                if (_currentIntervalIndex < _intervalsInMinutes.Length - 1)
                {
                    _currentIntervalIndex++;
                }
            }
        }
        catch (Exception ex)
        {
            // This is reached, for example, when a TimerTicked handler throws. The loop ends and
            // IsTimerRunning keeps its last value.
            _logger.Error("OfflineActivationTimerService.RunTimer() Error " + ex.Message + ". Callstack: " + ex.StackTrace);
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }

        if (disposing)
        {
            _cts?.Dispose();
        }

        _disposed = true;
    }
}
