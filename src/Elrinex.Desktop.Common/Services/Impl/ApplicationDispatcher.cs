/*
 * Gives code access to the running WPF application's dispatcher: it queues delegates on it and
 * checks that callers are on its thread.
 */
using System.Threading;
using System.Windows;

namespace Elrinex.Desktop.Common.Services.Impl
{
    public class ApplicationDispatcher : IDispatcher
    {
        /// <summary>
        /// Queues the delegate and returns without waiting. Throws when no WPF application or
        /// dispatcher exists.
        /// </summary>
        public void BeginInvoke(System.Delegate method, params object[] args)
        {
            UnderlyingDispatcher.BeginInvoke(method, args);
        }

        /// <summary>
        /// Throws ApplicationException when called from any thread other than the UI dispatcher
        /// thread.
        /// </summary>
        public void VerifyThread()
        {
            if (Application.Current.Dispatcher.Thread != Thread.CurrentThread)
            {
                throw new System.ApplicationException(
                    "Current code needs to be run on the Dispatcher thread");
            }
        }

        /// <summary>
        /// Checked on every access, so calls made before the application has a dispatcher fail with
        /// an explicit message.
        /// </summary>
        private static System.Windows.Threading.Dispatcher UnderlyingDispatcher
        {
            get
            {
                if (Application.Current == null)
                {
                    throw new System.InvalidOperationException(
                        "You must call this method from within a running WPF application!");
                }

                if (Application.Current.Dispatcher == null)
                {
                    throw new System.InvalidOperationException(
                        "You must call this method from within a running WPF application with an active dispatcher!");
                }

                return Application.Current.Dispatcher;
            }
        }
    }
}
