/*
 * Abstracts a thread dispatcher: it queues a delegate with arguments and checks the calling
 * thread.
 */
using System;

namespace Elrinex.Desktop.Common.Services
{
    public interface IDispatcher
    {
        void BeginInvoke(Delegate method, params object[] args);
        void VerifyThread();
    }
}
