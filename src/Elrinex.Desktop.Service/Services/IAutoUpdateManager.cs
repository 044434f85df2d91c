/*
 * Drives the update lifecycle: exposes the current ServiceState, cleans the update temp folder,
 * downloads, installs, restarts the machine, writes or clears registry values and resets state.
 */
using Elrinex.Desktop.Common.Rpc.Shared;

namespace Elrinex.Desktop.Service.Services;

public interface IAutoUpdateManager : IDisposable
{
    ServiceState ServiceState { get; }

    void CleanUpDesktopUpdateTmpFolder();

    void StartDownloadAsync(DownloadParams p);

    void StartInstallAsync();

    void RestartMachineAsync();

    void WriteActivationMechanismToRegistryAsync(string activationMechanism);

    void ClearRestartFlag();

    void ResetServiceStateAsync();
}
