/*
 * Forwards every member straight to the wrapped Process and adds no checks, so Process results and
 * exceptions pass through unchanged.
 */
using System.Diagnostics;

namespace Elrinex.Desktop.Common.Services;

/// <summary>
/// <see cref="IProcessWrapper"/> over a <see cref="System.Diagnostics.Process"/>.
/// </summary>
public class ProcessWrapper : IProcessWrapper
{
    private readonly Process _process;

    public ProcessWrapper(Process process)
    {
        // ProcessWrapper is not IDisposable and never disposes the process, so its creator keeps
        // ownership.
        _process = process;
    }

    public ProcessPriorityClass PriorityClass
    {
        get => _process.PriorityClass;
        set => _process.PriorityClass = value;
    }

    public int Id => _process.Id;

    /// <summary>
    /// As with Process, reading ExitCode before the process has exited throws.
    /// </summary>
    public int ExitCode => _process.ExitCode;

    public bool Start() => _process.Start();

    public bool WaitForExit(TimeSpan timeout) => _process.WaitForExit(timeout);
}
