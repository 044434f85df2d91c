/*
 * Exposes only the Process members the app needs, so code that uses it can be given another
 * implementation.
 */
using System;
using System.Diagnostics;

namespace Elrinex.Desktop.Common.Services
{
    /// <summary>
    /// Wrapper of a <see cref="Process"/>.
    /// </summary>
    public interface IProcessWrapper
    {
        ProcessPriorityClass PriorityClass { get; set; }
        int Id { get; }
        int ExitCode { get; }

        bool Start();
        bool WaitForExit(TimeSpan timeout);
    }
}
