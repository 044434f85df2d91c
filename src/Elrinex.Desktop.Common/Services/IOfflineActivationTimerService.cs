/*
 * Disposable timer contract for offline activation, with start, stop, running state and a
 * TimerTicked event.
 */
using System;

namespace Elrinex.Desktop.Common.Services
{
    public interface IOfflineActivationTimerService : IDisposable
    {
        event EventHandler TimerTicked;
        bool IsTimerRunning { get; }

        void StartTimer();
        void StopTimer();
    }
}
