/*
 * Declares logging by level. Only LogCritical takes an Exception instead of a message.
 */
using System;

namespace Elrinex.Packages.Desktop.Shared.Interfaces
{
	public interface ILogger
	{
		void LogTrace(string message);

		void LogInformation(string message);

		void LogDebug(string message);

		void LogWarning(string message);

		void LogError(string message);

		void LogCritical(Exception ex);
	}
}
