/*
 * Lets callers await, with cancellation, the signal that AppStartupCompleted raises.
 */
namespace Elrinex.Desktop.Service.Services;

public interface IAppStartupWaiter : IDisposable
{
    Task WaitForAppStartup(CancellationToken cancellationToken);

    void AppStartupCompleted();
}
