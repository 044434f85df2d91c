using System.Threading.Tasks;

namespace Elrinex.Desktop.Common.Services
{
    /// <summary>
    /// Installer id, workspace key and activation mechanism of the agent's workspace.
    /// </summary>
    public interface IAgentWorkspaceConfigurationHelper
    {
        InstallerIdValidityStatus InstallerIdValidityStatus { get; }
        string IdpConnectionString { get; }
        /// <summary>
        /// A plain property, while the activation mechanism also has an asynchronous getter below.
        /// </summary>
        ActivationMechanism ActivationMechanismFromRegistry { get; }

        void Initialize();
        Task<string> GetWorkspaceKeyAsync();
        Task<ActivationMechanism> GetActivationMechanismAsync();
    }
}
