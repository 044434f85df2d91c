/*
 * Supplies the two timeouts UpdateRunner uses to bound and poll the installer process.
 */
namespace Elrinex.Desktop.Update.Common;

public interface IUpdateSettings
{
    TimeSpan UpdateRunnerProcessExecutionTimeSpan { get; }

    TimeSpan UpdateRunnerWaitForProcessExitTimeSpan { get; }
}
