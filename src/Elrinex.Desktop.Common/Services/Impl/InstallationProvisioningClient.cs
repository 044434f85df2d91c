/*
 * Resumes and finishes a post-install provisioning sequence whose progress is stored as JSON in a
 * machine-wide registry value. PostInstallCheckAndCompleteIfRequiredAsync reads that value and
 * runs the remaining steps in order: check the installer id against the REST API, send a telemetry
 * event through the Application Insights client, then report the installation status to the REST
 * API. After each step succeeds, the new stage is committed through the RPC connection manager. A
 * failed step therefore leaves the stored stage where it was, and the next call resumes there. The
 * registry is only read directly; commits and deletion go through the RPC manager.
 */
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.Installer;
using Microsoft.Win32;
using Serilog;
using System.Text.Json;

namespace Elrinex.Desktop.Common.Services.Impl;

public class InstallationProvisioningClient : DisposableObj
{
    /// <summary>
    /// Outcome of the installer id check: Success moves provisioning on, Invalid ends it with
    /// user-key activation, and Pending leaves the stage unchanged so a later call checks again.
    /// </summary>
    private enum InstallerIdValidationStatus
    {
        Success,
        Invalid,
        Pending
    }

    private static class AppInsightsEventDataNames
    {
        public const string InstallSuccessEvent = "InstallSuccessEvent";
        /// <summary>
        /// Sent instead of the success event, with the same payload, when the server reports the
        /// installer id as invalid; this text becomes the event name.
        /// </summary>
        public const string InstallerIdValidationFailed = "Installer id validation failed post installation";
    }

    /// <summary>
    /// Combined with the app name to form the key under HKEY_LOCAL_MACHINE that holds the stage
    /// info value.
    /// </summary>
    private const string RegistryRootPath = @"Software\Elrinex.ai\";

    private readonly IRestApiClient _apiClient;
    private readonly AppInsightsClient _appInsightsClient;
    private readonly IRpcConnectionManager _rpcConnectionManager;
    private readonly ILogger _logger;

    public InstallationProvisioningClient(IRestApiClient restClient, AppInsightsClient insightsClient, IRpcConnectionManager rpcConnectionManager, ILogger logger)
    {
        _apiClient = restClient;
        _appInsightsClient = insightsClient;
        _rpcConnectionManager = rpcConnectionManager;
        _logger = logger;
    }

    /// <summary>
    /// Returns ProvisioningAlreadyDone when no stage info is stored, or when it already says
    /// completed, in which case it is also removed. Otherwise it returns the stage reached by this
    /// call, for example PublishingInstallationStatusPending when the telemetry step succeeded but
    /// the status post failed.
    /// </summary>
    public async Task<InstallationProvisioningStage> PostInstallCheckAndCompleteIfRequiredAsync()
    {
        string? stageInfoJson = string.Empty;
        string provisioningStageInfoRegPath = $"{RegistryRootPath}{AppStringConstants.AppName}";

        // A missing key gives a null rk, so stageInfoJson stays null and the method treats
        // provisioning as done.
        using (var rk = Registry.LocalMachine.OpenSubKey(provisioningStageInfoRegPath))
        {
            stageInfoJson = rk?.GetValue("InstallationProvisioningStageInfo") as string;
        }

        if (string.IsNullOrEmpty(stageInfoJson))
        {
            return InstallationProvisioningStage.ProvisioningAlreadyDone;
        }

        InstallationProvisioningStageInfo stageInfo = InstallationProvisioningStageInfo.FromJson(stageInfoJson);
        // A completed stage can remain stored when a cleanup failed after its commit; here it is
        // only removed, and no step is rerun.
        if (stageInfo.Stage == InstallationProvisioningStage.ProvisioningCompleted)
        {
            await _rpcConnectionManager.CleanupInstallationProvisioningStageInfo(provisioningStageInfoRegPath);
            return InstallationProvisioningStage.ProvisioningAlreadyDone;
        }

        _logger.Information($"InstallationProvisioningClient.PostInstallCheckAndCompleteIfRequiredAsync Current installation provisioning stage: {stageInfo.Stage}");

        // The enum's default value is handled as validation pending, so stage info that never had
        // a stage set starts at the first step.
        if (stageInfo.Stage == InstallationProvisioningStage.InstallerIdValidationPending || stageInfo.Stage == default(InstallationProvisioningStage))
        {
            // The check may also fill ActivationMechanism and WorkspaceKey on stageInfo, and the
            // commit below stores them.
            var installerIdValidationStatus = await ValidateInstallerIdAsync(stageInfo);
            if (installerIdValidationStatus == InstallerIdValidationStatus.Success)
            {
                stageInfo.Stage = InstallationProvisioningStage.PublishingEventToAppInsightsPending;
                await _rpcConnectionManager.CommitInstallationProvisioningStageInfo(provisioningStageInfoRegPath, InstallationProvisioningStageInfo.ToJson(stageInfo));
                _logger.Information($"InstallationProvisioningClient.PostInstallCheckAndCompleteIfRequiredAsync Installer Id validation completed. Next stage: {stageInfo.Stage}");
            }
            else if (InstallerIdValidationStatus.Invalid == installerIdValidationStatus)
            {
                // An invalid id ends provisioning at once and activation falls back to the user
                // key. The completed stage is committed before cleanup, so a failed cleanup is
                // finished by the early return at the top on the next call. The failure event is
                // sent last, and its result is ignored.
                stageInfo.ActivationMechanism = ActivationMechanism.UserKey.ToString();
                stageInfo.Stage = InstallationProvisioningStage.ProvisioningCompleted;
                _logger.Information($"InstallationProvisioningClient.PostInstallCheckAndCompleteIfRequiredAsync Sending telemetry event: {AppInsightsEventDataNames.InstallerIdValidationFailed}. Next stage: {stageInfo.Stage}");
                await _rpcConnectionManager.CommitInstallationProvisioningStageInfo(provisioningStageInfoRegPath, InstallationProvisioningStageInfo.ToJson(stageInfo));
                await _rpcConnectionManager.CleanupInstallationProvisioningStageInfo(provisioningStageInfoRegPath);
                await PublishEventToAppInsights(stageInfo, AppInsightsEventDataNames.InstallerIdValidationFailed);
                return InstallationProvisioningStage.ProvisioningCompleted;
            }
        }

        // Each block below checks the stage again, so one call can run all remaining steps in
        // sequence. When validation stayed Pending, none of them matches and the unchanged stage
        // is returned.
        if (stageInfo.Stage == InstallationProvisioningStage.PublishingEventToAppInsightsPending)
        {
            // A false result leaves the stage at PublishingEventToAppInsightsPending, so the event
            // is sent again on the next call.
            bool isPublished = await PublishEventToAppInsights(stageInfo);
            if (isPublished)
            {
                stageInfo.Stage = InstallationProvisioningStage.PublishingInstallationStatusPending;
                await _rpcConnectionManager.CommitInstallationProvisioningStageInfo(provisioningStageInfoRegPath, InstallationProvisioningStageInfo.ToJson(stageInfo));
                _logger.Information($"InstallationProvisioningClient.PostInstallCheckAndCompleteIfRequiredAsync Publish event to App insights completed. Next stage: {stageInfo.Stage}");
            }
        }

        if (stageInfo.Stage == InstallationProvisioningStage.PublishingInstallationStatusPending)
        {
            // A false result keeps PublishingInstallationStatusPending, so the next call retries
            // only this post.
            bool isInstallationStatusPublished = await PublishInstallationStatusAsync(stageInfo);
            if (isInstallationStatusPublished)
            {
                stageInfo.Stage = InstallationProvisioningStage.ProvisioningCompleted;
                await _rpcConnectionManager.CommitInstallationProvisioningStageInfo(provisioningStageInfoRegPath, InstallationProvisioningStageInfo.ToJson(stageInfo));
                _logger.Information($"InstallationProvisioningClient.PostInstallCheckAndCompleteIfRequiredAsync Publish installation status completed. Next stage: {stageInfo.Stage}");
            }
        }

        // Reached after the status post succeeds in this same call; deleting the stored info makes
        // later calls return ProvisioningAlreadyDone.
        if (stageInfo.Stage == InstallationProvisioningStage.ProvisioningCompleted)
        {
            await _rpcConnectionManager.CleanupInstallationProvisioningStageInfo(provisioningStageInfoRegPath);
            _logger.Information($"InstallationProvisioningClient.PostInstallCheckAndCompleteIfRequiredAsync Cleanup installation provisioning stage info completed. Stage: {stageInfo.Stage}");
        }

        return stageInfo.Stage;
    }

    /// <summary>
    /// Returns Invalid only for a success response whose body deserializes and says the id is
    /// invalid. A 404, a failed request, empty content or a null deserialization all return Pending
    /// and leave stageInfo untouched. Malformed JSON makes JsonSerializer throw out of this method
    /// and out of the caller.
    /// </summary>
    private async Task<InstallerIdValidationStatus> ValidateInstallerIdAsync(InstallationProvisioningStageInfo stageInfo)
    {
        RestApiResult response = await _apiClient.GetAsyncWithoutResponseAuth<InstallerIdValidationResponse>($"/api/installers/{stageInfo.InstallerId}/verify?api-version={ApiVersionHelper.GetApiVersion("VerifyInstallerIdAndGetSettingsAsync")}", authorize: true, RequestAuthenticationType.ApiKey);

        // A 404 is logged as an invalid id but returned as Pending, so the stage stays at
        // validation and the check repeats on the next call.
        if (response.StatusCode == 404)
        {
            _logger.Error($"InstallationProvisioningClient.ValidateInstallerIdAsync Installer Id Invalid, response.statusCode = {response.StatusCode}");
            return InstallerIdValidationStatus.Pending;
        }

        if (response.IsSuccess && !string.IsNullOrEmpty(response.Content))
        {
            InstallerIdValidationResponse? verifyInstallationIdResponse = JsonSerializer.Deserialize<InstallerIdValidationResponse>(response.Content);
            if (verifyInstallationIdResponse != null)
            {
                if (!verifyInstallationIdResponse.IsInstallerIdValid)
                {
                    _logger.Error($"InstallationProvisioningClient.ValidateInstallerIdAsync Installer Id Invalid, response.statusCode = {response.StatusCode}");
                    return InstallerIdValidationStatus.Invalid;
                }

                // On a valid id, the server's activation mechanism and workspace key are copied
                // onto the caller's stageInfo and later become telemetry properties.
                stageInfo.ActivationMechanism = verifyInstallationIdResponse.ActivationMechanism.ToString() ?? ActivationMechanism.Unknown.ToString();
                stageInfo.WorkspaceKey = verifyInstallationIdResponse.WorkspaceKey;
                return InstallerIdValidationStatus.Success;
            }
        }

        return InstallerIdValidationStatus.Pending;
    }

    private async Task<bool> PublishEventToAppInsights(InstallationProvisioningStageInfo stageInfo, string eventDataName = AppInsightsEventDataNames.InstallSuccessEvent)
    {
        // https://dev.applicationinsights.io/apiexplorer/ingestion
        AppInsightsPayload appInsightsEvent = new AppInsightsPayload
        {
            Name = "AppEvents",
            Time = stageInfo.InstallationTime,
            IKey = "YOUR_INSTRUMENTATION_KEY",
            Tags = new Dictionary<string, string>
            {
                { "ai.application.ver", stageInfo.AppVersion },
                { "ai.device.osVersion", Environment.OSVersion.VersionString },
                { "ai.device.model", Environment.MachineName },
                { "ai.cloud.roleInstance", Environment.MachineName },
                { "ai.user.id", string.Concat(Environment.UserDomainName, @"\", Environment.UserName) },
            },
            Data = new Data
            {
                BaseType = "EventData",
                BaseData = new BaseData
                {
                    Ver = 2,
                    Name = eventDataName,
                    Properties = new Dictionary<string, string>()
                    {
                        { "ProductType", stageInfo.ProductType.ToString() },
                        { "EventType", "InstallerEvent" },
                        { "AppEnvironment", stageInfo.Environment.ToString() },
                        { "InstallationId", stageInfo.InstallerId },
                        { "AgentWorkspaceKey", stageInfo.WorkspaceKey },
                        { "ActivationMechanism", stageInfo.ActivationMechanism }
                    }
                }
            }
        };

        RestApiResult response = await _appInsightsClient.PostAsyncWithoutResponseAuth<AppInsightsPayload, bool>("/v2/track", appInsightsEvent, authorize: true, RequestAuthenticationType.ApiKey);
        return response.IsSuccess;
    }

    /// <summary>
    /// Reports the install as successful for this machine name, with the stored app version in an
    /// extra AppVersion header; IsInstallationSuccessful is always true here.
    /// </summary>
    private async Task<bool> PublishInstallationStatusAsync(InstallationProvisioningStageInfo stageInfo)
    {
        string endpoint = $"/api/installers/{stageInfo.InstallerId}/post-install-status";

        PublishInstallationSuccessRequest publishInstallationSuccessRequest = new PublishInstallationSuccessRequest()
        {
            MachineName = Environment.MachineName,
            IsInstallationSuccessful = true
        };

        Dictionary<string, string> additionalHeaders = new Dictionary<string, string>
        {
            { "AppVersion", stageInfo.AppVersion }
        };

        RestApiResult response = await _apiClient.PostAsyncWithoutResponseAuth<PublishInstallationSuccessRequest, bool>(endpoint, publishInstallationSuccessRequest, authorize: true, RequestAuthenticationType.ApiKey, additionalHeaders);
        return response.IsSuccess;
    }

    protected override void Disposing()
    {
		base.Disposing();
    }
}
