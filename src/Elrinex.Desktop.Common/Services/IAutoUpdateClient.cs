using Elrinex.Desktop.Common.Rpc.Shared;
using System;
using System.Threading.Tasks;

namespace Elrinex.Desktop.Common.Services
{
    /// <summary>
    /// App side of the auto update: asks the service, over RPC, to download, install or restart.
    /// </summary>
    public interface IAutoUpdateClient : IDisposable
    {
        void ConnectService();
        Task<ServiceState> GetServiceStateAsync();
        Task ResetServiceStateAsync();
        Task StartDownloadAsync(DownloadParams p);
        Task RestartMachineAsync();
        /// <summary>
        /// This returns a Task despite lacking the Async suffix, and must be awaited like the
        /// others.
        /// </summary>
        Task ClearRestartFlag();
        Task StartInstallAsync();
    }
}
