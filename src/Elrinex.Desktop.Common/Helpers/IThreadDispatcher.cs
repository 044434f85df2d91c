using System;
using System.Threading.Tasks;

namespace Elrinex.Desktop.Common.Helpers
{
    /// <summary>
    /// Runs work on one dedicated thread.
    /// </summary>
    public interface IThreadDispatcher : IDisposable
    {
        /// <summary>
        /// Managed thread id of the dispatcher's thread.
        /// </summary>
        int ThreadId { get; }

        /// <summary>
        /// Queues <paramref name="task"/> on the dispatcher's thread; the returned task completes when it has run.
        /// </summary>
        Task Post(Action task);

        /// <summary>
        /// Queues <paramref name="func"/> on the dispatcher's thread; the returned task completes with its result.
        /// </summary>
        Task<T> Post<T>(Func<T> func);

        /// <summary>
        /// Checks that the caller runs on the dispatcher's thread.
        /// </summary>
        void VerifyThread();
    }
}
