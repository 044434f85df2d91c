/*
 * Disposable contract for agent activation. It reports whether the agent is activated or
 * offline-activated and starts activation by the automatic, workspace key or single sign-on
 * routes. It also continues or cancels when a machine is found, deactivates, and moves the flow
 * between ActivationState values through ChangeState.
 */
using System;
using System.Threading.Tasks;
using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.App.Services
{
    public interface IAgentActivationService : IDisposable
    {
        bool IsAgentActivated { get; }

        bool IsAgentOfflineActivated { get; set; }

        Task DetermineAndInitiateAAOrSSOAuthentication();

        Task NotifyInstallationProvisioningCompleted();

        Task DeactivateAsync(string logoutReason);

        Task InitiateAutoUserActivation();

        Task InitiateUserKeyActivation(string workspaceKey, string agentUserId);

        Task InitiateSingleSignOnActivation();

        Task ContinueActivationOnMachineFound(bool isContinue);

        ActivationMechanism CurrentActivationMechanism { get; set; }

        void ForceDeactivate(bool fireTelemetry, string reason);
        void ChangeState(ActivationState activationState);
    }
}
