using System;

namespace Elrinex.Desktop.Common.Services.Impl
{
	/// <summary>
	/// A dispatcher that just calls the delegate directly.
	/// </summary>
	public class NullDispatcher : IDispatcher
	{
		/// <inheritdoc />
		public void BeginInvoke(Delegate method, params object[] args)
		{
			// Runs synchronously on the caller's thread. DynamicInvoke wraps any exception from
			// the delegate in TargetInvocationException.
			method.DynamicInvoke(args);
		}

		/// <inheritdoc />
		public void VerifyThread()
		{
		}
	}
}
