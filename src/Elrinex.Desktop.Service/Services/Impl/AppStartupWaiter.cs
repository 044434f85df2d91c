/*
 * A one-shot startup latch built on a manual-reset event. One caller sets it once, and it then
 * stays signalled, so every current and later waiter is released.
 */
using System;
using System.Threading.Tasks;

namespace Elrinex.Desktop.Service.Services.Impl;

public class AppStartupWaiter : IAppStartupWaiter, IDisposable
{
    private readonly EventWaitHandle _eventWaitHandle;
    private readonly TimeSpan _waitHandleTimeSpan = TimeSpan.FromSeconds(2);
    private bool _disposedValue;

    public AppStartupWaiter()
    {
        _eventWaitHandle = new EventWaitHandle(initialState: false, EventResetMode.ManualReset);
    }

    public Task WaitForAppStartup(CancellationToken cancellationToken)
    {
        // The wait polls in two-second slices, so cancellation is noticed within about two
        // seconds. It blocks the calling thread even though it returns a Task.
        while (!_eventWaitHandle.WaitOne(_waitHandleTimeSpan))
        {
            cancellationToken.ThrowIfCancellationRequested();
        }

        return Task.CompletedTask;
    }

    public void AppStartupCompleted()
    {
        // Manual reset keeps the event set, so any later `WaitForAppStartup` returns at once.
        _eventWaitHandle.Set();
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                _eventWaitHandle.Dispose();
            }

            _disposedValue = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
