using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Elrinex.Desktop.Common.Helpers;

/// <summary>
/// Runs posted work, one item after the other, on a dedicated thread.
/// The thread carries a synchronization context of its own, so an <c>await</c> inside posted work
/// resumes on the dispatcher thread.
/// </summary>
public class ThreadDispatcher : IThreadDispatcher, IDisposable
{
    /// <summary>
    /// Add throws after CompleteAdding, which is how TryEnqueue detects disposal.
    /// </summary>
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private bool _disposed;

    public ThreadDispatcher()
    {
        // A background thread doesn't keep the process alive when Dispose is never called.
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = nameof(ThreadDispatcher)
        };
        _thread.Start();
        ThreadId = _thread.ManagedThreadId;
    }

    public int ThreadId { get; }

    /// <inheritdoc />
    public Task Post(Action task)
    {
        // Continuations run asynchronously so an awaiting caller never runs its code on the
        // dispatcher thread and blocks the queue.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var queued = TryEnqueue(() =>
        {
            try
            {
                task();
                completion.SetResult();
            }
            catch (Exception e)
            {
                completion.SetException(e);
            }
        });

        // After disposal the returned task faults with ObjectDisposedException instead of the call
        // throwing.
        if (!queued)
        {
            completion.SetException(new ObjectDisposedException(nameof(ThreadDispatcher)));
        }

        return completion.Task;
    }

    /// <summary>
    /// Runs <paramref name="func"/> on the dispatcher thread. When the result is itself a task (an async lambda),
    /// the returned task completes once that task has completed, with it as its result.
    /// </summary>
    public Task<T> Post<T>(Func<T> func)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var queued = TryEnqueue(() =>
        {
            try
            {
                var result = func();
                if (result is Task work)
                {
                    // Completes with the inner task itself, once it ends, whatever its outcome;
                    // e.g. Post(async () => 5) yields a Task<Task<int>>, and awaiting it twice
                    // gives 5.
                    work.ContinueWith(_ => completion.SetResult(result), TaskContinuationOptions.ExecuteSynchronously);
                }
                else
                {
                    completion.SetResult(result);
                }
            }
            catch (Exception e)
            {
                completion.SetException(e);
            }
        });

        if (!queued)
        {
            completion.SetException(new ObjectDisposedException(nameof(ThreadDispatcher)));
        }

        return completion.Task;
    }

    /// <inheritdoc />
    public void VerifyThread()
    {
        if (Environment.CurrentManagedThreadId != ThreadId)
        {
            throw new InvalidOperationException(
                $"Called on thread {Environment.CurrentManagedThreadId}, expected the dispatcher thread {ThreadId}.");
        }
    }

    /// <summary>
    /// Stops accepting work, lets the work already queued finish and ends the thread.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _queue.CompleteAdding();
        // Joining from the dispatcher thread itself would wait on itself forever, so that case
        // only stops accepting work.
        if (Environment.CurrentManagedThreadId != ThreadId)
        {
            _thread.Join();
        }
    }

    private bool TryEnqueue(Action work)
    {
        try
        {
            _queue.Add(work);
            return true;
        }
        catch (InvalidOperationException)
        {
            // CompleteAdding was called: the dispatcher is disposed
            return false;
        }
    }

    private void Run()
    {
        // Set before the loop so every await inside posted work resumes through this queue.
        SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(this));
        // Ends once CompleteAdding has been called and the queue is empty, which ends the thread.
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            work();
        }
    }

    private sealed class DispatcherSynchronizationContext : SynchronizationContext
    {
        private readonly ThreadDispatcher _dispatcher;

        public DispatcherSynchronizationContext(ThreadDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public override void Post(SendOrPostCallback d, object? state)
        {
            // Once the dispatcher is disposed its thread runs nothing more.
            _dispatcher.TryEnqueue(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object? state)
        {
            // Runs inline on the dispatcher thread; queueing and waiting there would deadlock.
            if (Environment.CurrentManagedThreadId == _dispatcher.ThreadId)
            {
                d(state);
            }
            else
            {
                _dispatcher.Post(() => d(state)).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// The context holds no state of its own, so one instance serves as every copy.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;
    }
}
