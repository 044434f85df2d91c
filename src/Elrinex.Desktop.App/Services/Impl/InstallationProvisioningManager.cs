/*
 * Finishes post-install provisioning after starting the RPC keep-alive. It asks the provisioning
 * client at most twice, five seconds apart, to check for and complete any pending provisioning. It
 * stops early once the stage is ProvisioningCompleted or ProvisioningAlreadyDone. If the final
 * stage is neither, it logs a warning. The activation service is told only when this run actually
 * completed provisioning, not when it had already been done.
 */
using System;
using System.Threading.Tasks;
using Elrinex.Desktop.Common.Services;
using Elrinex.Desktop.Common.Services.Impl;
using Serilog;

namespace Elrinex.Desktop.App.Services.Impl;

/// <summary>
/// Service responsible for managing installation provisioning activities.
/// </summary>
public class InstallationProvisioningManager : IInstallationProvisioningManager
{
    private readonly ILogger _logger;
    private readonly ICommonSettings _commonSettings;
    private readonly IRpcConnectionManager _rpcConnectionManager;
    private readonly InstallationProvisioningClient _provisioningClient;
    private readonly IAgentActivationService _agentActivationService;

    public InstallationProvisioningManager(ILogger logger,
        ICommonSettings commonSettings,
        IRpcConnectionManager rpcConnectionManager,
        IAgentActivationService agentActivationService,
        InstallationProvisioningClient provisioningClient)
    {
        _logger = logger;
        _commonSettings = commonSettings;
        _rpcConnectionManager = rpcConnectionManager;
        _provisioningClient = provisioningClient;
        _agentActivationService = agentActivationService;
    }

    /// <summary>
    /// Checks for any pending installation provisioning with the service provider and performs the required actions when there is
    /// a pending provisioning.
    /// </summary>
    public async Task CheckAndCompleteInstallationProvisioning()
    {
        _logger.Information($"{nameof(InstallationProvisioningManager)}.{nameof(CheckAndCompleteInstallationProvisioning)}() Starting Rpc connection...");
        
        // The keep-alive is started before the provisioning calls and is not stopped here, so the
        // connection outlives this method.
        _rpcConnectionManager.StartConnectionKeepAlive();

        // If an attempt throws, the stage keeps the value from the last call that returned, or
        // this default if none returned.
        var provisioningStage = default(Common.Models.Installer.InstallationProvisioningStage);
        // maxRetry counts total attempts: attempt 1 fails, the loop waits 5000 ms, attempt 2
        // fails, and the loop ends with no further wait.
        int maxRetry = 2;
        for (int i = 1; i <= maxRetry; i++)
        {
            // Perform post installation checks
            try
            {
                // A stage other than the two success values does not stop the loop, so a second
                // attempt follows just as it does after an exception.
                provisioningStage = await _provisioningClient.PostInstallCheckAndCompleteIfRequiredAsync();

                if (provisioningStage == Common.Models.Installer.InstallationProvisioningStage.ProvisioningCompleted ||
                    provisioningStage == Common.Models.Installer.InstallationProvisioningStage.ProvisioningAlreadyDone)
                {
                    break;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, $"{nameof(InstallationProvisioningManager)}.{nameof(CheckAndCompleteInstallationProvisioning)}() Post installation checks failed");
            }

            // No delay after the last attempt, so a full failure costs one five-second wait plus
            // the two calls.
            if (i != maxRetry)
            {
                await Task.Delay(5000);
            }
        }
         
        if (provisioningStage != Common.Models.Installer.InstallationProvisioningStage.ProvisioningCompleted &&
            provisioningStage != Common.Models.Installer.InstallationProvisioningStage.ProvisioningAlreadyDone)
        {
            _logger.Warning($"{nameof(InstallationProvisioningManager)}.{nameof(CheckAndCompleteInstallationProvisioning)}() Post installation checks failed. Stage: {provisioningStage}");
        }

        // ProvisioningAlreadyDone deliberately does not notify, so the activation service only
        // hears about provisioning finished during this call.
        if (provisioningStage == Common.Models.Installer.InstallationProvisioningStage.ProvisioningCompleted)
        {
            _agentActivationService.NotifyInstallationProvisioningCompleted();
        }
    }
}
