/*
 * Asynchronous calls the app sends to the service over the named pipe. Every member returns a
 * Task, and calls with no result data return Nothing.
 */
using System.Threading.Tasks;

namespace Elrinex.Desktop.Common.Rpc.Shared
{
    /// <summary>
    /// Calls the app makes on the service over the named pipe.
    /// </summary>
    public interface IRpcApi
    {
        Task<string> SendToServerAsync(string message);
        Task<ServiceState> GetServiceStateAsync();
        Task<Nothing> ResetServiceStatusAsync();
        Task<Nothing> StartDownloadAsync(DownloadParams p);
        Task<Nothing> WriteActivationMechanismToRegistryAsync(string activationMechanism);
        Task<Nothing> ClearRestartFlag();
        Task<Nothing> RestartMachineAsync();
        Task<Nothing> StartInstallAsync();
        /// <summary>
        /// Both provisioning calls take a rootPath; the commit call also passes the stage data as a
        /// string.
        /// </summary>
        Task<Nothing> CommitInstallationProvisioningStageInfo(string rootPath, string data);
        Task<Nothing> CleanupInstallationProvisioningStageInfo(string rootPath);
    }
}
