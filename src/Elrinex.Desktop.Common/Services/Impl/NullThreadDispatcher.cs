using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Elrinex.Desktop.Common.Helpers;

namespace Elrinex.Desktop.Common.Services.Impl;

/// <summary>
/// ThreadDispatcher that calls the delegate directly.
/// </summary>
public class NullThreadDispatcher : IThreadDispatcher
{
    private bool _disposedValue;

    /// <summary>
    /// Always reports the calling thread, so every caller counts as being on the dispatcher thread.
    /// A value set through init is discarded.
    /// </summary>
    public int ThreadId
    {
        get => Environment.CurrentManagedThreadId;
        init { }
    }

    /// <inheritdoc />
    public Task Post(Action task)
    {
        // Runs synchronously on the caller's thread. An exception propagates directly instead of
        // being stored in the returned task.
        task.Invoke();
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<T> Post<T>(Func<T> func)
    {
        return Task.FromResult(func.Invoke());
    }

    /// <inheritdoc />
    public void VerifyThread()
    {
    }

    /// <summary>
    /// Nothing to release; this only records that Dispose ran.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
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
